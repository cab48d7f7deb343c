/*
 * Holds one string key and its string value in a serializable struct.
 */
#region OPTIONS
[System.Serializable]
public struct SaveWobblyRewiredUserDataStoreKeyValue
{
    public string key;
    public string value;
    /// <summary>
    /// Stores both arguments as given, including null.
    /// </summary>
    public SaveWobblyRewiredUserDataStoreKeyValue(string key, string value)
    {
        this.key = key;
        this.value = value;
    }
}
#endregion
