using UnityEngine;

namespace PELLANOR.Common.AssetInfo
{
    /// <summary>
    /// The data half of the asset's information card: its name and version, and the links its constructor fills in.
    /// </summary>
    [CreateAssetMenu(fileName = "AssetInfo", menuName = "PELLANOR/Asset Info")]
    public partial class AssetInfo
    {
        public string assetName;
        public string version;

        [Header("Links")]
        public string upgradeNotesURL;
        public string changelogURL;
        public string quickStartURL;
        public string documentationURL;
        public string discordURL;
        public string forumURL;
        public string emailURL;
        public string assetURL;
    }
}
