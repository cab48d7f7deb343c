using System;

/// <summary>One Unity layer (0..31), picked in the inspector as a single layer.</summary>
[Serializable]
public struct SingleUnityLayer
{
    [UnityEngine.SerializeField]
    private int m_LayerIndex;

    public int LayerIndex
    {
        get { return m_LayerIndex; }
    }

    public int Mask
    {
        get { return 1 << m_LayerIndex; }
    }

    public void Set(int layerIndex)
    {
        if (layerIndex >= 0 && layerIndex < 32)
        {
            m_LayerIndex = layerIndex;
        }
    }
}
