using UnityEngine;

/// <summary>
/// Marker: NavigationParent destroys every GameObject below it that carries this component.
/// </summary>
public class NavigationDestroy : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
