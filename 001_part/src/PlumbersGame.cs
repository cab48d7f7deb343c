/*
 * Marks the in-game object that the arcade machine enables during play and disables on the menu.
 */
using UnityEngine;

public class PlumbersGame : MonoBehaviour
{
}
