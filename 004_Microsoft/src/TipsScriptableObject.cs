/*
 * Loads the tips asset from Resources on first request and hands out its localized tips in a
 * shuffled cycle. GetRandomTip starts an async load and returns false until it completes. The
 * completion callback stores the static instance and shuffles it, and after that each call returns
 * the next tip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "Tips", menuName = "ScriptableObjects/Data/Tips", order = 1)]
public class TipsScriptableObject : ScriptableObject
{
    [SerializeField] private List<LocalizedString> tipsLocalized;

    private static TipsScriptableObject instance;
    private static bool bLoadingTips;

    public void Shuffle()
    {
        if (tipsLocalized != null)
        {
            for (int i = 0; i < tipsLocalized.Count; i++)
            {
                // Each pass swaps the first element with a randomly chosen one, which may be index
                // 0 itself.
                int rnd = Random.Range(0, tipsLocalized.Count);
                LocalizedString temp = tipsLocalized[rnd];
                tipsLocalized[rnd] = tipsLocalized[0];
                tipsLocalized[0] = temp;
            }
        }
    }
    public string GetRandomTip_Internal()
    {
        if (tipsLocalized != null && tipsLocalized.Count > 0)
        {
            // Rotates the list by moving the front tip to the back, so every tip is shown once
            // before any repeats; for example, [A, B, C] returns A and leaves [B, C, A].
            LocalizedString temp = tipsLocalized[0];
            tipsLocalized.RemoveAt(0);
            tipsLocalized.Add(temp);

            return temp.GetLocalizedString();
        }

        return "Unknown";
    }
    public static bool GetRandomTip(out string tip)
    {
        tip = null;

        if (!instance)
        {
            if(bLoadingTips)
            {
                if(!instance)
                {
                    return false;
                }
            }
            else
            {
                // The flag is set before the request, so later calls made during loading return
                // false instead of starting another load.
                bLoadingTips = true;
                var request = Resources.LoadAsync<TipsScriptableObject>("ScriptableObject/Data/Tips");
                if (request != null)
                {
                    request.completed += (_) =>
                    {
                        instance = request.asset as TipsScriptableObject;
                        if (instance)
                        {
                            instance.Shuffle();
                        }
                    };
                }
                return false;
            }
        }

        if (instance)
        {
            tip = instance.GetRandomTip_Internal();
            return true;
        }
        return false;
    }
}
