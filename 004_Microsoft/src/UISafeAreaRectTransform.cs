/*
 * Empty marker; UIElement parents spawned panels under the object that carries it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class UISafeAreaRectTransform : MonoBehaviour
{
	
}
