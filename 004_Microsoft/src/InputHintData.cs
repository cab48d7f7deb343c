/*
 * Callback type that takes hint data and the Rewired Player it concerns.
 */
using System.Runtime.CompilerServices;
using Rewired;

public delegate void InputHintAction(InputHintData hintData, Player player);
