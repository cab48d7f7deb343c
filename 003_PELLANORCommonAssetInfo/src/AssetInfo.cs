/*
 * Fills in default name, version and support links for a ScriptableObject asset when Unity
 * constructs it.
 */
using UnityEngine;

namespace PELLANOR.Common.AssetInfo
{
    public partial class AssetInfo : ScriptableObject
    {
        /// <summary>
        /// Unity applies saved serialized values after this constructor runs, so these defaults
        /// hold only for new assets or for fields that were never saved.
        /// </summary>
        public AssetInfo()
        {
            assetName = "Asset";
            version = "1.0";
            upgradeNotesURL = "";
            changelogURL = "";
            quickStartURL = "";
            documentationURL = "";
            discordURL = "https://discord.gg/example";
            forumURL = "";
            emailURL = "mailto:support@vendor.example";
            assetURL = "https://assetstore.unity.com/packages/tools/physics/vehicle-kit-000000";
        }
    }
}
