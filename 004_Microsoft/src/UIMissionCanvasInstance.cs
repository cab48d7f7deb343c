/*
 * Empty subclass that fixes the singleton base to UIMissionCanvas.
 */
using DalbeRo.Utils;

public class UIMissionCanvasInstance : UnitySingleton<UIMissionCanvas>
{
}
