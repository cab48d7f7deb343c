/*
 * Scene component that exposes one serialized PromptCountersDataScriptableObject through a static
 * instance set in Awake.
 */
using UnityEngine;

public class PromptCountersDataScriptableObjectOverride : MonoBehaviour
{
    static PromptCountersDataScriptableObjectOverride instance;
    public static PromptCountersDataScriptableObjectOverride Instance{ get { return instance; } } 

    [SerializeField] 
    private PromptCountersDataScriptableObject overrideCounterData;

    private void Awake()
    {
        // The last instance to wake wins, and Instance stays null until one has woken.
        instance = this;
    }

    public PromptCountersDataScriptableObject GetOverrideCounterData()
    {
        return overrideCounterData;
    }
}
