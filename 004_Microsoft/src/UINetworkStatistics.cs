/*
 * Debug readout for network traffic. Byte rates, ping, packet totals and transform-sync packet
 * loss are pushed in through static events on WobblyNetworkManager and HawkMasterTransformSync,
 * which are subscribed while the component is enabled. Transform-sync counts and
 * HawkNetworkManager object counts are polled in Update, each on its own 0.1 s timer. Every setter
 * leaves its field untouched when the Text reference is unassigned.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UINetworkStatistics : UIElement
{
    /// <summary>
    /// Polling periods, in seconds of scaled Time.time, for the two Update-driven readouts; each
    /// has its own timestamp below.
    /// </summary>
    private const float SyncIteratorCountInterval = 0.1f;
    private const float NetworkObjectCountInterval = 0.1f;

    [SerializeField]
    private Text inBytesPerSecondValueText;

    [SerializeField]
    private Text outBytesPerSecondValueText;

    [SerializeField]
    private Text pingValueText;

    [SerializeField]
    private Text transformSyncIteratorCountText;

    [SerializeField]
    private Text transformSyncPacketLossCountText;

    [SerializeField]
    private Text transformSyncServerSentBytesCountText;

    [SerializeField]
    private Text networkObjectCountText;
	
	[SerializeField]
    private Text pendNetworkObjectCountText;
    
    [SerializeField]
    private Text pendGameObjectCountText;

    [SerializeField]
    private Text packetsSentText;
    
    [SerializeField]
    private Text reliablePacketsSentText;
    
    [SerializeField]
    private Text unreliablePacketsSentText;

    private float syncTime = 0f;
    private float networkObjectCountTime = 0f;

    /// <summary>
    /// The events are static, so they keep this component referenced until OnDisable removes the
    /// handlers; each += here needs a matching -= there.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        WobblyNetworkManager.onInBytesPerSecondUpdated += OnInBytesPerSecondUpdated;
        WobblyNetworkManager.onOutBytesPerSecondUpdated += OnOutBytesPerSecondUpdated;
        WobblyNetworkManager.onPingUpdated += OnPingUpdated;
        WobblyNetworkManager.onPacketsTotalPerSecondUpdated += OnPacketsTotalPerSecondUpdated;
        HawkMasterTransformSync.onClientPacketLostUpdated += OnClientTransformSyncPacketLossUpdated;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Removal is guarded by WobblyNetworkManager.InstanceExists; when it is false, no handler
        // is removed.
        if ( WobblyNetworkManager.InstanceExists )
        {
            WobblyNetworkManager.onInBytesPerSecondUpdated -= OnInBytesPerSecondUpdated;
            WobblyNetworkManager.onOutBytesPerSecondUpdated -= OnOutBytesPerSecondUpdated;
            WobblyNetworkManager.onPingUpdated -= OnPingUpdated;
            WobblyNetworkManager.onPacketsTotalPerSecondUpdated -= OnPacketsTotalPerSecondUpdated;
            HawkMasterTransformSync.onClientPacketLostUpdated -= OnClientTransformSyncPacketLossUpdated;
        }
    }

    #region Unity Events

    /// <summary>
    /// Both polls run every frame, but each returns early until its own 0.1 s interval has passed,
    /// so the two refresh independently.
    /// </summary>
    private void Update()
    {
        UpdateTransformSyncIteratorCount();
        UpdateNetworkObjectCount();
    }

    #endregion

    private void UpdateNetworkObjectCount()
    {
        HawkNetworkManager networkManager = HawkNetworkManager.DefaultInstance;
        // Both the manager and the timer must pass. With no DefaultInstance the timestamp stays
        // put, so the counts refresh on the first frame the manager appears.
        if ( networkManager && Time.time - networkObjectCountTime >= NetworkObjectCountInterval )
        {
            networkObjectCountTime = Time.time;
            // Collection counts are cast to uint for the setters; the third count comes from
            // GetPendNetworkBehaviours and is shown in the pending game object field.
            OnNetworkObjectCountUpdated( (uint)networkManager.GetNetworkObjects().Count );
            OnPendNetworkObjectCountUpdated( (uint)networkManager.GetPendNetworkObjects().Count );
            OnPendGameObjectCountUpdated( (uint)networkManager.GetPendNetworkBehaviours().Count );
        }
    }

    private void UpdateTransformSyncIteratorCount()
    {
        // The timer advances only when a master transform sync exists, so the first frame one
        // appears refreshes at once; the sync is fetched again for the calls below.
        if ( WobblyNetworkManager.Instance.GetHawkMasterTransformSync() &&
             Time.time - syncTime >= SyncIteratorCountInterval)
        {
            syncTime = Time.time;
            HawkMasterTransformSync masterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
            if ( masterTransformSync )
            {
                // Shown as "syncCount / iteratorCount", for example 12 / 40.
                OnTransformSyncIteratorCount( masterTransformSync.GetSyncCount(), masterTransformSync.GetIteratorCount() );
                OnTransformSyncServerSentBytesCountUpdated( masterTransformSync.GetServerSentBytes() );
            }
        }
    }

    /// <summary>
    /// Handler for the single packets event; it splits the event's three totals across the three
    /// packet fields.
    /// </summary>
    private void OnPacketsTotalPerSecondUpdated( ulong totalPackets, ulong reliablePackets, ulong unreliablePackets )
    {
        OnPacketsTotalUpdate( totalPackets );
        OnReliablePacketsTotalUpdate( reliablePackets );
        OnUnreliablePacketsTotalUpdate( unreliablePackets );
    }
    
    #region UI Functions

    private void OnPacketsTotalUpdate( ulong packets )
    {
        if ( packetsSentText )
        {
            packetsSentText.text = packets + "";
        }
    }
    
    private void OnReliablePacketsTotalUpdate( ulong packets )
    {
        if ( reliablePacketsSentText )
        {
            reliablePacketsSentText.text = packets + "";
        }
    }

    private void OnUnreliablePacketsTotalUpdate( ulong packets )
    {
        if ( unreliablePacketsSentText )
        {
            unreliablePacketsSentText.text = packets + "";
        }
    }
    
    /// <summary>
    /// Takes the int from GetServerSentBytes, unlike the ulong byte rates that the events push.
    /// </summary>
    private void OnTransformSyncServerSentBytesCountUpdated( int transformSyncServerSentBytesCount )
    {
        if ( transformSyncServerSentBytesCountText )
        {
            transformSyncServerSentBytesCountText.text = transformSyncServerSentBytesCount + "";
        }
    }

    private void OnNetworkObjectCountUpdated( uint networkObjCount )
    {
        if ( networkObjectCountText )
        {
            networkObjectCountText.text = networkObjCount + "";
        }
    }
    
    private void OnPendNetworkObjectCountUpdated( uint pendNetworkObjCount )
    {
        if ( pendNetworkObjectCountText )
        {
            pendNetworkObjectCountText.text = pendNetworkObjCount + "";
        }
    }

    private void OnPendGameObjectCountUpdated( uint pendGameObjCount )
    {
        if ( pendGameObjectCountText )
        {
            pendGameObjectCountText.text = pendGameObjCount + "";
        }
    }

    /// <summary>
    /// Colours the text red when any packet was lost and green at zero, then shows "lost / total",
    /// for example 3 / 120.
    /// </summary>
    private void OnClientTransformSyncPacketLossUpdated( uint packetLoss, uint packetsCount )
    {
        if ( transformSyncPacketLossCountText )
        {
            if (packetLoss > 0)
            {
                transformSyncPacketLossCountText.color = Color.red;
            }
            else
            {
                transformSyncPacketLossCountText.color = Color.green;
            }
            transformSyncPacketLossCountText.text = packetLoss + " / " + packetsCount;
        }
    }

    /// <summary>
    /// Raw byte count straight from the event, with no unit conversion or formatting.
    /// </summary>
    private void OnInBytesPerSecondUpdated( ulong bytes )
    {
        if ( inBytesPerSecondValueText )
        {
            inBytesPerSecondValueText.text = bytes + "";
        }
    }

    private void OnOutBytesPerSecondUpdated( ulong bytes )
    {
        if ( outBytesPerSecondValueText )
        {
            outBytesPerSecondValueText.text = bytes + "";
        }
    }

    /// <summary>
    /// Shows the ping exactly as the event reports it, with no unit added.
    /// </summary>
    private void OnPingUpdated( uint ping )
    {
        if ( pingValueText )
        {
            pingValueText.text = ping + "";
        }
    }

    private void OnTransformSyncIteratorCount( int syncCount, int iteratorCount )
    {
        if ( transformSyncIteratorCountText )
        {
            transformSyncIteratorCountText.text = syncCount + " / " + iteratorCount;
        }
    }

    #endregion
}
