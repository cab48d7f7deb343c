/*
 * Persistent global singleton that shows or hides the statistics canvas by activating its
 * GameObject, and toggles input through its CanvasGroup.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
[UnitySingleton( new[] { UnitySingletonAttribute.Type.Persistent, UnitySingletonAttribute.Type.Global }, false,
                 prefabPath: "Prefabs/UI/Statistics-Canvas" )]
public class UIStatisticsCanvas : UnitySingleton<UIStatisticsCanvas>, IUICanvas
{
    private CanvasGroup canvasGroup;

    protected override void Awake()
    {
        base.Awake();
        canvasGroup = GetComponent<CanvasGroup>();
    }

    // Uses activeInHierarchy, so under an inactive parent this reports hidden, and Show calls
    // SetActive(true) even when the object itself is already active.
    public virtual bool IsShowing()
    {
        return gameObject.activeInHierarchy;
    }

    public virtual void Show()
    {
        if ( !IsShowing() )
        {
            gameObject.SetActive( true );
        }
    }

    public virtual void Hide()
    {
        if ( IsShowing() )
        {
            gameObject.SetActive( false );
        }
    }

    public virtual void Toggle()
    {
        if ( IsShowing() )
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    // Does nothing if Awake has not yet cached the group.
    public void SetInteractable( bool bInteractable )
    {
        if ( canvasGroup )
        {
            canvasGroup.interactable = bInteractable;
        }
    }
}
