using System;

/// <summary>
/// Says how UnitySingleton&lt;T&gt; gets hold of the one instance of T: found in the loaded scenes,
/// loaded from a Resources prefab, created on a new GameObject, or waited for (placed in a scene or
/// spawned over the network, then registered). The types are tried in one fixed order:
/// find, then load, then create. An instance is kept across scene loads when destroyOnLoad is false.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public class UnitySingletonAttribute : Attribute
{
    public enum Type
    {
        // Found in the loaded scenes only; the instance is waited for when none is there.
        ExistsInScene,
        // Instantiated from the Resources prefab at prefabPath.
        LoadedFromResources,
        // Added to a new GameObject named after the class.
        CreateOnNewGameObject,

        // The plain [UnitySingleton]: found in the loaded scenes only, as ExistsInScene.
        Default,
        // Found, else loaded from prefabPath when one is given, else created.
        Global,
        Scene,
        Dynamic,
        StaticAlwaysExists,
        AutoCreate,
        CreateAutomatically,
        FindOrCreate,

        // Loaded from the Resources prefab at prefabPath.
        Prefab,
        PrefabInstance,
        RootCanvasComponent,

        // Found in the loaded scenes only.
        Persistent,
        // Found, loaded or created as Global.
        PersistentBetweenScenes,
        PersistsBetweenScenes,
        DoNotDestroyOnLoad,
        // Found in the loaded scenes only.
        StayAlwaysActive,

        // Placed in a scene or spawned over the network: found only, else waited for.
        RuntimeScene,
        Game,
        GameInstance,
        Lobby,
        Assets,
    }

    public readonly Type[] singletonTypePriority;
    /// <summary>False keeps the instance across scene loads (DontDestroyOnLoad).</summary>
    public readonly bool destroyOnLoad;
    public readonly string prefabPath;
    /// <summary>True lets code assign UnitySingleton&lt;T&gt;.Instance.</summary>
    public readonly bool allowSetInstance;
    /// <summary>True destroys a second instance that wakes while one is registered.</summary>
    public readonly bool destoryDuplicates;

    /// <summary>The instance may be created on a new GameObject when none is found.</summary>
    public bool needGameObject;
    public bool Dontfirstruntrigger;

    public UnitySingletonAttribute()
        : this(Type.Default)
    {
    }

    public UnitySingletonAttribute(Type type, bool destroyOnLoad = true, string prefabPath = "", bool allowSetInstance = false, bool destoryDuplicates = true)
        : this(new Type[] { type }, destroyOnLoad, prefabPath, allowSetInstance, destoryDuplicates)
    {
    }

    public UnitySingletonAttribute(Type[] types, bool destroyOnLoad = true, string prefabPath = "", bool allowSetInstance = false, bool destoryDuplicates = true)
    {
        this.singletonTypePriority = types ?? new Type[] { Type.Default };
        this.destroyOnLoad = destroyOnLoad;
        this.prefabPath = prefabPath;
        this.allowSetInstance = allowSetInstance;
        this.destoryDuplicates = destoryDuplicates;
    }

    public bool HasPrefabPath()
    {
        return !string.IsNullOrEmpty(prefabPath);
    }

    public bool FindsInScene()
    {
        foreach (Type type in singletonTypePriority)
        {
            switch (type)
            {
                case Type.LoadedFromResources:
                case Type.CreateOnNewGameObject:
                case Type.Prefab:
                case Type.PrefabInstance:
                case Type.RootCanvasComponent:
                    break;
                default:
                    return true;
            }
        }
        return false;
    }

    public bool LoadsFromResources()
    {
        foreach (Type type in singletonTypePriority)
        {
            switch (type)
            {
                case Type.ExistsInScene:
                case Type.CreateOnNewGameObject:
                case Type.Default:
                case Type.Persistent:
                case Type.StayAlwaysActive:
                case Type.RuntimeScene:
                case Type.Game:
                case Type.GameInstance:
                case Type.Lobby:
                case Type.Assets:
                    break;
                default:
                    return true;
            }
        }
        return false;
    }

    public bool CreatesOnNewGameObject()
    {
        if (needGameObject)
        {
            return true;
        }
        foreach (Type type in singletonTypePriority)
        {
            switch (type)
            {
                case Type.ExistsInScene:
                case Type.Default:
                case Type.LoadedFromResources:
                case Type.Prefab:
                case Type.PrefabInstance:
                case Type.RootCanvasComponent:
                case Type.Persistent:
                case Type.StayAlwaysActive:
                case Type.RuntimeScene:
                case Type.Game:
                case Type.GameInstance:
                case Type.Lobby:
                case Type.Assets:
                    break;
                default:
                    return true;
            }
        }
        return false;
    }

    public bool KeepsAcrossSceneLoads()
    {
        return !destroyOnLoad;
    }
}
