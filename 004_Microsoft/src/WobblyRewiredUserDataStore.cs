using System.Collections.Generic;
using Rewired;
using Rewired.Data;

/// <summary>
/// Keeps the players' controller maps (the input remapping) in the game's own settings save:
/// Save writes every map of every player as XML into the save, Load puts the saved maps back.
/// </summary>
public class WobblyRewiredUserDataStore : UserDataStore
{
    private SaveWobblyRewiredUserDataStore storeSave;

    public void SetStoreSave(SaveWobblyRewiredUserDataStore storeSave)
    {
        this.storeSave = storeSave;
    }

    public override void Save()
    {
        if (storeSave == null)
        {
            return;
        }

        foreach (Player player in ReInput.players.AllPlayers)
        {
            foreach (ControllerMap map in player.controllers.maps.GetAllMaps())
            {
                storeSave.SetKeyValue(GetKey(player, map), map.ToXmlString());
            }
        }
    }

    public override void Load()
    {
        if (storeSave == null)
        {
            return;
        }

        foreach (Player player in ReInput.players.AllPlayers)
        {
            foreach (ControllerMap map in new List<ControllerMap>(player.controllers.maps.GetAllMaps()))
            {
                string key = GetKey(player, map);
                if (storeSave.HasKey(key))
                {
                    player.controllers.maps.AddMapFromXml(map.controllerType, map.controllerId, storeSave.GetValue(key));
                }
            }
        }
    }

    /// <summary>
    /// Puts the player's maps back to the defaults (Save then stores them).
    /// </summary>
    public void Default(Player player)
    {
        if (player == null)
        {
            return;
        }

        player.controllers.maps.LoadDefaultMaps(ControllerType.Keyboard);
        player.controllers.maps.LoadDefaultMaps(ControllerType.Mouse);
        player.controllers.maps.LoadDefaultMaps(ControllerType.Joystick);
    }

    private static string GetKey(Player player, ControllerMap map)
    {
        return "player" + player.id + "_" + map.controllerType + "_" + map.categoryId + "_" + map.layoutId;
    }
}
