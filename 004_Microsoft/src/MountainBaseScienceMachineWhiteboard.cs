/*
 * Fills a whiteboard with the entries of a science queue. Each row (set) holds three mesh filters;
 * for the first rows, one per queue entry, the filters are switched on and given the mesh whose
 * science value matches the entry's liquid, ore and scienceVegitable, found by linear search in
 * the serialized lookup arrays. The remaining rows are hidden, and Start passes null so the board
 * starts empty.
 */
using System;
using System.Linq;
using UnityEngine;
using HawkNetworking;


[Serializable]
public class ScienceLiquidWhiteboardData
{
    public ScienceLiquid science;
    public Mesh mesh;
}
[Serializable]
public class ScienceOreWhiteboardData
{
    public ScienceOre science;
    public Mesh mesh;
}
[Serializable]
public class ScienceWhiteboardSet
{
    public MeshFilter oreFilter;
    public MeshFilter vegFilter;
    public MeshFilter colorFilter;
}

public class MountainBaseScienceMachineWhiteboard : HawkNetworkBehaviour
{
    [SerializeField] ScienceWhiteboardSet[] sets;


    [SerializeField] ScienceLiquidWhiteboardData[] scienceLiquidDatas;
    [SerializeField] ScienceOreWhiteboardData[] scienceOreDatas;
    [SerializeField] ScienceVegitableWhiteboardData[] scienceVegitableDatas;

    protected override void Start()
    {
        base.Start();

        SetScience(null);
    }

    public void SetScience(ScienceWhiteboardQueue whiteboardQueue)
    {
        int scienceAmount = 0;

        if (whiteboardQueue != null)
        {
            // Rows shown are the smaller of rows and entries, e.g. 3 rows and 5 entries show 3,
            // while 2 entries fill rows 0 and 1 and hide row 2.
            scienceAmount = (sets.Length > whiteboardQueue.data.Count) ? (whiteboardQueue.data.Count) : (sets.Length);
        }

        for (int setIndex = 0; setIndex < scienceAmount; setIndex++)
        {
            ScienceWhiteboardSet set = sets[setIndex];

            if (set.colorFilter)
            {
                set.colorFilter.gameObject.SetActive(true);
                // colorFilter is driven by the liquid lookup; each queued value needs a matching
                // entry, since Array.Find returns null when none matches.
                set.colorFilter.sharedMesh = Array.Find(scienceLiquidDatas, (x) => (x.science == whiteboardQueue.data[setIndex].scienceLiquid)).mesh;
            }

            if (set.oreFilter)
            {
                set.oreFilter.gameObject.SetActive(true);
                set.oreFilter.sharedMesh = Array.Find(scienceOreDatas, (x) => (x.science == whiteboardQueue.data[setIndex].scienceOre)).mesh;
            }

            if (set.vegFilter)
            {
                set.vegFilter.gameObject.SetActive(true);
                set.vegFilter.sharedMesh = Array.Find(scienceVegitableDatas, (x) => (x.science == whiteboardQueue.data[setIndex].scienceVegitable)).mesh;
            }
        }

        // Starts at scienceAmount, so with a null queue every row is hidden.
        for (int setIndex = scienceAmount; setIndex < sets.Length; setIndex++)
        {
            ScienceWhiteboardSet set = sets[setIndex];

            if (set.colorFilter)
            {
                set.colorFilter.gameObject.SetActive(false);
            }

            if (set.oreFilter)
            {
                set.oreFilter.gameObject.SetActive(false);
            }

            if (set.vegFilter)
            {
                set.vegFilter.gameObject.SetActive(false);
            }
        }
    }
}
