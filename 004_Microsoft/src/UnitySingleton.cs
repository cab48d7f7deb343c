using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// One instance of T, got the way the [UnitySingleton] attribute on T says (see
/// UnitySingletonAttribute). A class deriving from UnitySingleton&lt;T&gt; registers itself in Awake;
/// for a T that does not derive from it, the instance is found in the scene or assigned through
/// Instance. Reading Instance finds, loads or creates the instance when none is registered;
/// GetRawInstance and InstanceExists never do.
/// </summary>
public class UnitySingleton<T> : MonoBehaviour where T : Component
{
    private static T instance;
    private static UnitySingletonAttribute attribute;
    private static bool bApplicationQuitting;
    private static bool bAcquiring;
    private static readonly List<Action<T>> pendingTouches = new List<Action<T>>();

    public static T Instance
    {
        get
        {
            if (instance != null)
            {
                return instance;
            }
            instance = null;

            if (bApplicationQuitting || bAcquiring)
            {
                return null;
            }

            Acquire();
            return instance;
        }
        set
        {
            if (!GetAttribute().allowSetInstance)
            {
                Debug.LogError("UnitySingleton<" + typeof(T).Name + ">: the instance cannot be set");
                return;
            }
            Assign(value);
        }
    }

    public static bool InstanceExists
    {
        get { return instance != null; }
    }

    public static T GetRawInstance()
    {
        return instance != null ? instance : null;
    }

    /// <summary>Makes sure the instance exists, finding, loading or creating it now.</summary>
    public static void TouchInstance()
    {
        T touched = Instance;
    }

    /// <summary>
    /// Calls onComplete with the instance once there is one: at once when it can be found, loaded
    /// or created now, else when it registers (wakes or is assigned).
    /// </summary>
    public static void TouchInstanceAsync(Action<T> onComplete)
    {
        T touched = Instance;
        if (touched != null)
        {
            onComplete?.Invoke(touched);
        }
        else if (onComplete != null)
        {
            pendingTouches.Add(onComplete);
        }
    }

    protected virtual void Awake()
    {
        T self = (this as Component) as T;
        if (self == null)
        {
            return;
        }

        if (instance == null)
        {
            Assign(self);
        }
        else if (instance != self && GetAttribute().destoryDuplicates)
        {
            Destroy(gameObject);
        }
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnApplicationQuit()
    {
        bApplicationQuitting = true;
    }

    private static UnitySingletonAttribute GetAttribute()
    {
        if (attribute == null)
        {
            attribute = typeof(T).GetCustomAttribute<UnitySingletonAttribute>(true) ?? new UnitySingletonAttribute();
        }
        return attribute;
    }

    private static void Acquire()
    {
        UnitySingletonAttribute singletonAttribute = GetAttribute();
        bAcquiring = true;
        try
        {
            T found = null;

            if (singletonAttribute.FindsInScene())
            {
                found = FindObjectOfType<T>();
            }

            if (found == null && singletonAttribute.LoadsFromResources() && singletonAttribute.HasPrefabPath())
            {
                GameObject prefab = Resources.Load<GameObject>(singletonAttribute.prefabPath);
                if (prefab)
                {
                    GameObject prefabInstance = Instantiate(prefab);
                    prefabInstance.name = prefab.name;
                    found = prefabInstance.GetComponentInChildren<T>(true);
                }
            }

            if (found == null && singletonAttribute.CreatesOnNewGameObject())
            {
                found = new GameObject(typeof(T).Name).AddComponent<T>();
            }

            // A class deriving from UnitySingleton<T> registered itself in Awake already.
            if (found != null && instance != found)
            {
                Assign(found);
            }
        }
        finally
        {
            bAcquiring = false;
        }
    }

    private static void Assign(T value)
    {
        instance = value;
        if (value == null)
        {
            return;
        }

        if (GetAttribute().KeepsAcrossSceneLoads())
        {
            DontDestroyOnLoad(value.transform.root.gameObject);
        }

        if (pendingTouches.Count > 0)
        {
            Action<T>[] touches = pendingTouches.ToArray();
            pendingTouches.Clear();
            foreach (Action<T> touch in touches)
            {
                touch(value);
            }
        }
    }
}
