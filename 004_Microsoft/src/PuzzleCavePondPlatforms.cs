/*
 * Raises the platforms in array order, one for each Set or Toggle call. Once every entry has been
 * used, further calls do nothing. orderid also advances past a null entry.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleCavePondPlatforms : MonoBehaviour, IWobblySetBool
{
    [SerializeField]
    private PuzzleCavePondPlatform[] orderPlatforms;

    private int orderid;

    public void Set(bool bValue)
    {
        this.Toggle();
    }

    public void Toggle()
    {
        if(this.orderPlatforms == null)
        {
            return;
        }

        if (this.orderid >= this.orderPlatforms.Length)
        {
            return;
        }

        PuzzleCavePondPlatform orderPlatform = this.orderPlatforms[orderid++];

        if (orderPlatform)
        {
            orderPlatform.Toggle();
        }
    }
}
