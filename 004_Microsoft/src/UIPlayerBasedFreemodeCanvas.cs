/*
 * An empty player-based canvas subclass, held as its own type.
 */
using UnityEngine;
using Rewired;

public class UIPlayerBasedFreemodeCanvas : UIPlayerBasedCanvas
{
}
