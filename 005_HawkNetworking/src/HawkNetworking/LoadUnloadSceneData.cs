/*
 * Describes one scene load or unload that is sent between peers. Serialize and Deserialize handle
 * path, addressables flag, load mode, request mode and timestep in the same order, so the two
 * methods must change together. GetPath, GetName and GetLoadedScene each derive a lookup from the
 * raw path. An empty path makes IsValid false, and each lookup then returns the empty value.
 */
using System;
using UnityEngine.SceneManagement;

namespace HawkNetworking
{
    /// <summary>
    /// A scene load or unload request, sent between host and clients. The raw path is the
    /// project-relative path without extension (e.g. "Game/Scenes/MainMenu"); GetPath gives the
    /// address ("Game/Scenes/MainMenu.unity") that the scene is loaded and found by.
    /// </summary>
    public class LoadUnloadSceneData : IHawkMessage
    {
        /// <summary>
        /// These values travel as one byte each: Load is 0 and Unload is 1.
        /// </summary>
        public enum LoadUnloadSceneMode : byte
        {
            Load,
            Unload
        }

        /// <summary>
        /// Set only by the constructor or by Deserialize.
        /// </summary>
        private string path;

        public LoadUnloadSceneMode mode;
        public LoadSceneMode loadMode;
        public bool bAddressables;
        /// <summary>
        /// Written packed, so small values take fewer bytes.
        /// </summary>
        public ulong timestep;

        /// <summary>
        /// Runs once, when the request has completed successfully.
        /// </summary>
        public Action<LoadUnloadSceneData> complete;

        /// <summary>
        /// Used when the object is rebuilt by Deserialize.
        /// </summary>
        public LoadUnloadSceneData()
        {
        }

        public LoadUnloadSceneData(string path, bool is_addressable, LoadSceneMode loadSceneMode)
        {
            this.path = path;
            this.bAddressables = is_addressable;
            this.loadMode = loadSceneMode;
        }

        public string GetPathRaw()
        {
            return path;
        }

        public string GetPath()
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // For example, "Game/Scenes/Intro" becomes "Game/Scenes/Intro.unity", and a path that
            // already ends in .unity is returned unchanged.
            return path.EndsWith(".unity") ? path : path + ".unity";
        }

        public string GetName()
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            string name = path;
            // For example, "Game/Scenes/MainMenu.unity" gives "MainMenu". A path without a slash
            // is used whole.
            int slash = name.LastIndexOf('/');
            if (slash >= 0)
            {
                name = name.Substring(slash + 1);
            }
            if (name.EndsWith(".unity"))
            {
                name = name.Substring(0, name.Length - ".unity".Length);
            }
            return name;
        }

        public Scene GetLoadedScene()
        {
            if (string.IsNullOrEmpty(path))
            {
                return default;
            }

            // The lookup tries the path first and falls back to the bare name, which can match any
            // loaded scene with that name.
            Scene scene = SceneManager.GetSceneByPath(GetPath());
            if (!scene.IsValid())
            {
                scene = SceneManager.GetSceneByName(GetName());
            }
            return scene;
        }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(path);
        }

        public void Deserialize(HawkNetReader reader)
        {
            path = reader.ReadString();
            bAddressables = reader.ReadBoolean();
            // The byte is cast to the enum without a range check.
            loadMode = (LoadSceneMode)reader.ReadByte();
            mode = (LoadUnloadSceneMode)reader.ReadByte();
            timestep = reader.ReadPackedUInt64();
        }

        public void Serialize(HawkNetWriter writer)
        {
            writer.Write(path);
            writer.Write(bAddressables);
            writer.Write((byte)loadMode);
            writer.Write((byte)mode);
            writer.WritePackedUInt64(timestep);
        }

        public override string ToString()
        {
            return path + " (" + mode + ", " + loadMode + ")";
        }
    }
}
