using System;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

/// <summary>
/// What a parachute terminal shows for one area: its title, its background picture and the
/// mission requirements for showing the mission icon on it.
/// </summary>
[Serializable]
public class ParachuteTerminalAreaData
{
    public LocalizedString titleText;
    public AssetReference areaBackground;
    public MissionCommonComponentRequirements showMissionIconRequirements = new MissionCommonComponentRequirements();
}
