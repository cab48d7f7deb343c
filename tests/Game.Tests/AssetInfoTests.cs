/*
 * Checks that an AssetInfo created the way the engine creates ScriptableObjects keeps its
 * constructor defaults.
 */
using PELLANOR.Common.AssetInfo;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class AssetInfoTests
    {
        [Fact]
        public void CreatedAsTheEngineCreatesAssets_CarriesTheConstructorDefaults()
        {
            // Resets the engine loop so earlier state cannot affect the new instance.
            EngineLoop.Reset();
            var info = ScriptableObject.CreateInstance<AssetInfo>();

            Assert.Equal("Asset", info.assetName);
            Assert.Equal("1.0", info.version);
            Assert.Equal("", info.documentationURL);
            Assert.StartsWith("mailto:", info.emailURL);
            // Only the URL schemes are checked, not the full addresses.
            Assert.StartsWith("https://", info.assetURL);
        }
    }
}
