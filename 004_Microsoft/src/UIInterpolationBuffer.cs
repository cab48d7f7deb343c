/*
 * Debug readout that polls the interpolation buffer of the master transform sync every 0.1 s of
 * scaled time. It writes the buffer's minimum, maximum, initial fill and current count into
 * optional Text fields. Nothing updates while WobblyNetworkManager.Instance, the transform sync or
 * the buffer is missing.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIInterpolationBuffer : UIElement
{
    [SerializeField]
    private Text bufferMinValue;

    [SerializeField]
    private Text bufferMaxValue;

    [SerializeField]
    private Text bufferInitalFillValue;
	
    [SerializeField]
    private Text bufferCountValue;

    /// <summary>
    /// Time.time of the last refresh; because it starts at 0, the first refresh fires as soon as
    /// Time.time reaches 0.1.
    /// </summary>
    private float time = 0f;

    #region Unity Events

    private void Update()
    {
        UpdateBufferValues();
    }

    #endregion

    #region UI Functions

    private void UpdateBufferValues()
    {
        if ( !WobblyNetworkManager.Instance )
        {
            return;
        }

        // The stamp is taken before the sync and buffer checks, so a missing buffer still waits a
        // full 0.1 s before the next try.
        if ( Time.time - time >= 0.1f )
        {
            time = Time.time;
            HawkMasterTransformSync masterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
            if ( masterTransformSync )
            {
                InterpolationBuffer<WorldTransformsSyncMessage> buffer = masterTransformSync.GetInterpolationBuffer();
                if ( buffer != null )
                {
                    OnBufferMinValueUpdated( buffer.GetMinBuffer() );
                    OnBufferMaxValueUpdated( buffer.GetMaxBuffer() );
                    OnBufferInitalFillUpdated( buffer.GetInitalFill() );
                    // Count is cast to uint to match the other setters.
                    OnBufferCountUpdated( (uint)buffer.Count );
                }
            }
        }
    }


    private void OnBufferMinValueUpdated( uint value )
    {
        if ( bufferMinValue )
        {
            bufferMinValue.text = value +"";
        }
    }

    private void OnBufferMaxValueUpdated( uint value )
    {
        if ( bufferMaxValue )
        {
            bufferMaxValue.text = value +"";
        }
    }
    
    private void OnBufferInitalFillUpdated( uint value )
    {
        if ( bufferInitalFillValue )
        {
            bufferInitalFillValue.text = value +"";
        }
    }

    private void OnBufferCountUpdated( uint value )
    {
        if ( bufferCountValue )
        {
            bufferCountValue.text = value +"";
        }
    }

    #endregion
}
