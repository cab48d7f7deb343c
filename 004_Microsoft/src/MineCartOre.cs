/*
 * Shows one ore model in a mine cart: the full or the half variant of the entry whose oreType
 * matches. The model grows from zero to full size over the given seconds. SetOre first stops any
 * growth that is still running and hides every variant. Then it enables the chosen one and starts
 * scaling it. Awake calls it with MineOreType.None so the cart starts out showing nothing.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MineCartOre : MonoBehaviour
{
    [SerializeField]
    private MineCartOreFullHalf[] mineCartOres;

    private Transform activeOre;

    void Awake()
    {
        SetOre(MineOreType.None, false, 0);
    }

    public void SetOre(MineOreType oreType, bool bFull, float seconds)
    {
        if (mineCartOres == null) return;

        StopAllCoroutines();

        foreach (var item in mineCartOres)
        {
            if (item.fullTransform)
                item.fullTransform.gameObject.SetActive(false);

            if (item.halfTransform)
                item.halfTransform.gameObject.SetActive(false);
        }

        //Get Ore
        MineCartOreFullHalf foundTransform = System.Array.Find(mineCartOres, x => x.oreType == oreType);

        if (bFull)
        {
            activeOre = foundTransform.fullTransform;
        }
        else
        {
            activeOre = foundTransform.halfTransform;
        }

        if (activeOre)
        {
            activeOre.gameObject.SetActive(true);
            activeOre.localScale = Vector3.zero;
            StartCoroutine(ScaleOverTime(activeOre, seconds));
        }
    }

    /// <summary>
    /// Progress is elapsed time divided by seconds. With seconds 2, after 1 second the progress is
    /// 0.5 and the scale is 0.5. The loop ends on the first frame where progress passes 1, and Lerp
    /// clamps the scale to one. A duration of 0 gives infinity on the first frame, which also ends
    /// at full size.
    /// </summary>
    IEnumerator ScaleOverTime(Transform transform, float seconds)
    {
        float startTime = Time.time;
        float time = 0;
        while (time <= 1)
        {

            // Yields before the first update, so the model stays at zero scale for the frame in
            // which it was enabled.
            yield return null;

            time = (Time.time - startTime) / seconds;

            if (transform)
                transform.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, time);
        }
    }
}
