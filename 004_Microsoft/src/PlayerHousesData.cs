/*
 * Records which houses a player owns, grouped by scene name, and carries that record over the
 * network and through saves. PlayerHousesData keeps one PlayerWorldHousesData per scene, found by
 * name. AddHouse creates a scene entry on demand, and RemoveHouse drops the entry once its last
 * house is gone. Each PlayerWorldHousesData holds a GUID list without duplicates, written as scene
 * name, a one-byte count and then the GUIDs. PostLoad repairs a null list and strips empty GUIDs,
 * which IsValid would otherwise reject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using HawkNetworking;

[System.Serializable]
public class PlayerWorldHousesData : IHawkMessage, ISaveGame
{
    private string sceneName;
    private List<Guid> housesGUID = new List<Guid>();

    public PlayerWorldHousesData() { }

    public PlayerWorldHousesData(string sceneName)
    {
        this.sceneName = sceneName;
    }

    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if(housesGUID == null)
        {
            housesGUID = new List<Guid>();
        }

        housesGUID.RemoveAll( x => x == Guid.Empty);
    }

    public void Deserialize(HawkNetReader reader)
    {
        // Clears the list first so that reading into a reused instance does not append to old
        // houses.
        housesGUID.Clear();
        sceneName = reader.ReadString();
        // The count is a single byte, matching what Serialize writes.
        byte houseGuidCount = reader.ReadByte();
        for (byte i = 0; i < houseGuidCount; i++)
        {
            housesGUID.Add(reader.ReadGUID());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(sceneName);
        // The count travels as one byte, and Deserialize reads it back with ReadByte.
        byte count = (byte)housesGUID.Count;
        writer.Write(count);
        for (byte i = 0; i < count; i++)
        {
            writer.Write(housesGUID[i]);
        }
    }

    public bool AddHouse(Guid houseGUID)
    {
        // Refuses duplicates and returns false when the house is already listed.
        if (!housesGUID.Contains(houseGUID))
        {
            housesGUID.Add(houseGUID);
            return true;
        }

        return false;
    }

    public bool RemoveHouse(Guid houseGUID)
    {
        return housesGUID.Remove(houseGUID);
    }

    public bool ContainsHouse(Guid houseGUID)
    {
        return housesGUID.Contains(houseGUID);
    }

    public int GetHousesCount()
    {
        return housesGUID.Count;
    }

    public List<Guid> GetHousesGUID()
    {
        // Returns the internal list itself, so any change a caller makes alters this record.
        return housesGUID;
    }

    public string GetSceneName()
    {
        return sceneName;
    }

    public bool IsValid()
    {
        foreach (var houseGUID in housesGUID)
        {
            if (houseGUID == Guid.Empty)
            {
                return false;
            }
        }
        return true;
    }
}

[System.Serializable]
public class PlayerHousesData : IHawkMessage, ISaveGame
{
    public PlayerHousesData()
    {
    }

    public HawkMessageList<PlayerWorldHousesData> worldHouses = new HawkMessageList<PlayerWorldHousesData>();
    public void Deserialize(HawkNetReader reader)
    {
        worldHouses.Deserialize(reader);
    }

    public void Serialize(HawkNetWriter writer)
    {
        worldHouses.Serialize(writer);
    }

    public bool AddHouse(Scene scene, Guid houseGUID)
    {
        if(this.worldHouses == null)
        {
            this.worldHouses = new HawkMessageList<PlayerWorldHousesData>();
        }

        bool bAdded = false;

        // Scenes are matched by Scene.name. A new scene entry is appended only after its first
        // house is added.
        PlayerWorldHousesData worldHouses = this.worldHouses.Find(x => x.GetSceneName() == scene.name);
        if (worldHouses != null)
        {
            bAdded = worldHouses.AddHouse(houseGUID);
        }
        else
        {
            worldHouses = new PlayerWorldHousesData(scene.name);
            bAdded = worldHouses.AddHouse(houseGUID);
            this.worldHouses.Add(worldHouses);
        }

        return bAdded;
    }

    public bool RemoveHouse(Scene scene, Guid houseGUID)
    {
        if (this.worldHouses == null)
        {
            this.worldHouses = new HawkMessageList<PlayerWorldHousesData>();
        }

        bool bRemoved = false;
        PlayerWorldHousesData worldHouses = this.worldHouses.Find(x => x.GetSceneName() == scene.name);
        if (worldHouses != null)
        {
            bRemoved = worldHouses.RemoveHouse(houseGUID);

            // Drops the scene entry once it is empty, so every stored scene entry holds at least
            // one house.
            if(worldHouses.GetHousesCount() == 0)
            {
                this.worldHouses.Remove(worldHouses);
            }
        }

        return bRemoved;
    }

    public bool ContainsHouse(Scene scene, Guid houseGUID)
    {
        if (this.worldHouses == null)
        {
            this.worldHouses = new HawkMessageList<PlayerWorldHousesData>();
        }

        PlayerWorldHousesData worldHouses = this.worldHouses.Find(x => x.GetSceneName() == scene.name);
        if (worldHouses != null)
        {
            return worldHouses.ContainsHouse(houseGUID);
        }

        return false;
    }

    public List<Guid> GetHouses(Scene scene)
    {
        // Returns null rather than an empty list when the scene has no entry.
        List<Guid> houses = null;
        PlayerWorldHousesData worldHouses = this.worldHouses.Find(x => x.GetSceneName() == scene.name);
        if(worldHouses != null)
        {
            houses = worldHouses.GetHousesGUID();
        }

        return houses;
    }

    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if(worldHouses == null)
        {
            worldHouses = new HawkMessageList<PlayerWorldHousesData>();
        }

        // Skips null entries. Each scene entry removes its own empty GUIDs.
        foreach (var worldHouse in worldHouses)
        {
            if (worldHouse != null)
                worldHouse.PostLoad();
        }
    }

    public bool IsValid()
    {
        // Fails as soon as any scene holds a Guid.Empty house.
        foreach (var worldHouses in worldHouses)
        {
            if (!worldHouses.IsValid())
            {
                return false;
            }
        }
        return true;
    }
}
