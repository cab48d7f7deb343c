using System;
using System.Collections.Generic;

namespace HawkNetworking
{
    /// <summary>
    /// A list of callbacks run in the order added. Invoke runs a snapshot, so a callback may add or
    /// remove callbacks while it runs.
    /// </summary>
    public class HawkAction
    {
        private readonly List<Action> callbacks = new List<Action>();
        private Action[] snapshot;

        public void AddCallback(Action callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Action callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public void Invoke()
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                current[i]();
            }
        }
    }

    /// <summary>
    /// A list of predicates. Invoke is true when every predicate is true (and when there are
    /// none); it stops at the first false.
    /// </summary>
    public class HawkFuncBool
    {
        private readonly List<Func<bool>> callbacks = new List<Func<bool>>();
        private Func<bool>[] snapshot;

        public void AddCallback(Func<bool> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Func<bool> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public bool Invoke()
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                if (!current[i]())
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A list of callbacks run in the order added. Invoke runs a snapshot, so a callback may add or
    /// remove callbacks while it runs.
    /// </summary>
    public class HawkAction<T1>
    {
        private readonly List<Action<T1>> callbacks = new List<Action<T1>>();
        private Action<T1>[] snapshot;

        public void AddCallback(Action<T1> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Action<T1> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public void Invoke(T1 arg1)
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                current[i](arg1);
            }
        }
    }

    /// <summary>
    /// A list of predicates. Invoke is true when every predicate is true (and when there are
    /// none); it stops at the first false.
    /// </summary>
    public class HawkFuncBool<T1>
    {
        private readonly List<Func<T1, bool>> callbacks = new List<Func<T1, bool>>();
        private Func<T1, bool>[] snapshot;

        public void AddCallback(Func<T1, bool> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Func<T1, bool> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public bool Invoke(T1 arg1)
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                if (!current[i](arg1))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A list of callbacks run in the order added. Invoke runs a snapshot, so a callback may add or
    /// remove callbacks while it runs.
    /// </summary>
    public class HawkAction<T1, T2>
    {
        private readonly List<Action<T1, T2>> callbacks = new List<Action<T1, T2>>();
        private Action<T1, T2>[] snapshot;

        public void AddCallback(Action<T1, T2> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Action<T1, T2> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public void Invoke(T1 arg1, T2 arg2)
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                current[i](arg1, arg2);
            }
        }
    }

    /// <summary>
    /// A list of predicates. Invoke is true when every predicate is true (and when there are
    /// none); it stops at the first false.
    /// </summary>
    public class HawkFuncBool<T1, T2>
    {
        private readonly List<Func<T1, T2, bool>> callbacks = new List<Func<T1, T2, bool>>();
        private Func<T1, T2, bool>[] snapshot;

        public void AddCallback(Func<T1, T2, bool> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Func<T1, T2, bool> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public bool Invoke(T1 arg1, T2 arg2)
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                if (!current[i](arg1, arg2))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A list of callbacks run in the order added. Invoke runs a snapshot, so a callback may add or
    /// remove callbacks while it runs.
    /// </summary>
    public class HawkAction<T1, T2, T3>
    {
        private readonly List<Action<T1, T2, T3>> callbacks = new List<Action<T1, T2, T3>>();
        private Action<T1, T2, T3>[] snapshot;

        public void AddCallback(Action<T1, T2, T3> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Action<T1, T2, T3> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public void Invoke(T1 arg1, T2 arg2, T3 arg3)
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                current[i](arg1, arg2, arg3);
            }
        }
    }

    /// <summary>
    /// A list of predicates. Invoke is true when every predicate is true (and when there are
    /// none); it stops at the first false.
    /// </summary>
    public class HawkFuncBool<T1, T2, T3>
    {
        private readonly List<Func<T1, T2, T3, bool>> callbacks = new List<Func<T1, T2, T3, bool>>();
        private Func<T1, T2, T3, bool>[] snapshot;

        public void AddCallback(Func<T1, T2, T3, bool> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Func<T1, T2, T3, bool> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public bool Invoke(T1 arg1, T2 arg2, T3 arg3)
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                if (!current[i](arg1, arg2, arg3))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A list of callbacks run in the order added. Invoke runs a snapshot, so a callback may add or
    /// remove callbacks while it runs.
    /// </summary>
    public class HawkAction<T1, T2, T3, T4>
    {
        private readonly List<Action<T1, T2, T3, T4>> callbacks = new List<Action<T1, T2, T3, T4>>();
        private Action<T1, T2, T3, T4>[] snapshot;

        public void AddCallback(Action<T1, T2, T3, T4> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Action<T1, T2, T3, T4> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public void Invoke(T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                current[i](arg1, arg2, arg3, arg4);
            }
        }
    }

    /// <summary>
    /// A list of predicates. Invoke is true when every predicate is true (and when there are
    /// none); it stops at the first false.
    /// </summary>
    public class HawkFuncBool<T1, T2, T3, T4>
    {
        private readonly List<Func<T1, T2, T3, T4, bool>> callbacks = new List<Func<T1, T2, T3, T4, bool>>();
        private Func<T1, T2, T3, T4, bool>[] snapshot;

        public void AddCallback(Func<T1, T2, T3, T4, bool> callback)
        {
            if (callback == null)
                return;
            callbacks.Add(callback);
            snapshot = null;
        }

        public void RemoveCallback(Func<T1, T2, T3, T4, bool> callback)
        {
            if (callbacks.Remove(callback))
                snapshot = null;
        }

        public void Clear()
        {
            callbacks.Clear();
            snapshot = null;
        }

        public bool HasCallbacks()
        {
            return callbacks.Count > 0;
        }

        public int Count
        {
            get { return callbacks.Count; }
        }

        public bool Invoke(T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            if (snapshot == null)
                snapshot = callbacks.ToArray();
            var current = snapshot;
            for (int i = 0; i < current.Length; i++)
            {
                if (!current[i](arg1, arg2, arg3, arg4))
                    return false;
            }
            return true;
        }
    }

}
