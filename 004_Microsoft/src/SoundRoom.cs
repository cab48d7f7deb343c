/// <summary>
/// Named sound rooms with default numbering from None as 0 to Cinema as 23, so inserting or
/// reordering entries shifts the values of all later entries.
/// </summary>
public enum SoundRoom
{
    None,
    Temple_SimonSays,
    PowerPlant,
    Temple_BoulderRun,
    Swimming_Pool,
    Hospital,
    Special_Mine,
    TV_Studio,
    Mountain_Base_UFORoom,
    Mountain_Base_ScienceRoom,
    Science_Lab_Small,
    Generic_1,
    Generic_2,
    Generic_3,
    PowerPlant_Cave,
    Mansion_1,
    Mansion_2,
    IceCreamWorld,
    Generic_4,
    Storm,
    Generic_5,
    Generic_6,
    Airlock,
    Cinema
}
