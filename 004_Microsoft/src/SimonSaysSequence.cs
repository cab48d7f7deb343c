/*
 * A serializable pairing of a character sequence with the floor bit it belongs to.
 */
using System;

[Serializable]
public struct SimonSaysSequence
{
    public char[] sequence;

    public PuzzleTempleFinalRoomFloorBit floorBit;
}
