/*
 * Empty subclass that fixes the singleton base to UIMultiplayerMenuCanvas.
 */
using DalbeRo.Utils;

public class UIMultiplayerMenuCanvasInstance : UnitySingleton<UIMultiplayerMenuCanvas>
{
}
