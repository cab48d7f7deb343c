using UnityEngine;

/// <summary>
/// A script that activates the mod machine when the
/// mod is activated and the prop replacement is disabled
/// when a mod is activated.
/// </summary>
[DisallowMultipleComponent]
public class ModMachineArea : MonoBehaviour
{
    [SerializeField]
    private GameObject modMachineGameObject = null;

    [SerializeField]
    private GameObject propReplacementGameObject = null;

    private void Awake()
    {
        if (modMachineGameObject)
        {
            modMachineGameObject.SetActive(true);
        }

        if (propReplacementGameObject)
        {
            propReplacementGameObject.SetActive(false);
        }
    }
}
