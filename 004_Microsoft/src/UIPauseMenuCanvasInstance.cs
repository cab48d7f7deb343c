/*
 * Declares an empty subclass of the generic singleton for the pause menu canvas.
 */
using UnityEngine;

public class UIPauseMenuCanvasInstance:UnitySingleton<UIPauseMenuCanvas>
{
}
