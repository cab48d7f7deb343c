// Stand-in for Unity Addressables (UnityEngine.ResourceManagement.AsyncOperations): operation handles over the in-memory registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    /// <summary>
    /// The operation behind a handle: finished once, with a result or an exception. Completed
    /// callbacks added after it finished run at once, as with the real handles.
    /// </summary>
    internal sealed class AddressablesOperation
    {
        private Action<AddressablesOperation> completed;
        private TaskCompletionSource<object> taskSource;

        public AsyncOperationStatus Status;
        public object Result;
        public Exception OperationException;
        public bool IsDone;
        public bool Released;
        public string DebugName;

        public void AddCompleted(Action<AddressablesOperation> callback)
        {
            if (IsDone) callback(this);
            else completed += callback;
        }

        public void RemoveCompleted(Action<AddressablesOperation> callback)
        {
            completed -= callback;
        }

        public Task<object> Task
        {
            get
            {
                if (taskSource == null)
                {
                    taskSource = new TaskCompletionSource<object>();
                    if (IsDone) taskSource.TrySetResult(Result);
                }
                return taskSource.Task;
            }
        }

        private Action pending;

        /// <summary>Does the work on the next frame, as the real system completes loads; WaitForCompletion does it at once.</summary>
        public void Defer(Action work)
        {
            pending = work;
            EngineLoop.NextFrame(RunPending);
        }

        public void RunPending()
        {
            Action work = pending;
            pending = null;
            work?.Invoke();
        }

        public void Succeed(object result)
        {
            Result = result;
            Status = AsyncOperationStatus.Succeeded;
            Finish();
        }

        public void Fail(Exception exception)
        {
            OperationException = exception;
            Status = AsyncOperationStatus.Failed;
            Debug.LogError(exception.Message);
            Finish();
        }

        private void Finish()
        {
            IsDone = true;
            taskSource?.TrySetResult(Result);
            Action<AddressablesOperation> c = completed;
            completed = null;
            c?.Invoke(this);
        }
    }

    public partial struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal AddressablesOperation m_Operation;
        private readonly Dictionary<Action<AsyncOperationHandle<TObject>>, Action<AddressablesOperation>> m_Wrappers;

        internal AsyncOperationHandle(AddressablesOperation operation)
        {
            m_Operation = operation;
            m_Wrappers = new Dictionary<Action<AsyncOperationHandle<TObject>>, Action<AddressablesOperation>>();
        }

        /// <summary>
        /// A handle with no operation gives None here and a default Result, where real Addressables
        /// throws on use of an invalid handle.
        /// </summary>
        public AsyncOperationStatus Status => m_Operation?.Status ?? AsyncOperationStatus.None;
        public TObject Result => m_Operation != null && m_Operation.Result is TObject t ? t : default;
        public bool IsDone => m_Operation == null || m_Operation.IsDone;
        public Exception OperationException => m_Operation?.OperationException;
        /// <summary>
        /// Progress jumps from 0 to 1; real handles report values between them while loading.
        /// </summary>
        public float PercentComplete => IsDone ? 1f : 0f;
        public string DebugName => m_Operation?.DebugName;
        public Task<TObject> Task => m_Operation == null ? System.Threading.Tasks.Task.FromResult(default(TObject)) : m_Operation.Task.ContinueWith(t => t.Result is TObject r ? r : default, TaskContinuationOptions.ExecuteSynchronously);

        public bool IsValid() => m_Operation != null && !m_Operation.Released;

        /// <summary>
        /// This only runs work queued with Defer, so a scene load that is still running returns its
        /// current Result without waiting; real Addressables blocks until the operation completes.
        /// </summary>
        public TObject WaitForCompletion()
        {
            m_Operation?.RunPending();
            return Result;
        }

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (m_Operation == null || value == null) return;
                var self = this;
                Action<AddressablesOperation> wrapper = op => value(self);
                if (m_Wrappers != null) m_Wrappers[value] = wrapper;
                m_Operation.AddCompleted(wrapper);
            }
            remove
            {
                if (m_Operation == null || m_Wrappers == null || value == null) return;
                if (m_Wrappers.TryGetValue(value, out var wrapper))
                {
                    m_Operation.RemoveCompleted(wrapper);
                    m_Wrappers.Remove(value);
                }
            }
        }

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(m_Operation);

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.m_Operation);

        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(m_Operation, other.m_Operation);
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => m_Operation?.GetHashCode() ?? 0;

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public partial struct AsyncOperationHandle : IEnumerator, IEquatable<AsyncOperationHandle>
    {
        internal AddressablesOperation m_Operation;

        internal AsyncOperationHandle(AddressablesOperation operation)
        {
            m_Operation = operation;
        }

        public AsyncOperationStatus Status => m_Operation?.Status ?? AsyncOperationStatus.None;
        public object Result => m_Operation?.Result;
        public bool IsDone => m_Operation == null || m_Operation.IsDone;
        public Exception OperationException => m_Operation?.OperationException;
        public float PercentComplete => IsDone ? 1f : 0f;
        public string DebugName => m_Operation?.DebugName;
        public Task<object> Task => m_Operation?.Task ?? System.Threading.Tasks.Task.FromResult<object>(null);

        public bool IsValid() => m_Operation != null && !m_Operation.Released;

        public object WaitForCompletion()
        {
            m_Operation?.RunPending();
            return Result;
        }

        public event Action<AsyncOperationHandle> Completed
        {
            add
            {
                if (m_Operation == null || value == null) return;
                var self = this;
                m_Operation.AddCompleted(op => value(self));
            }
            // Removing a handler does nothing, so it still runs on completion, unlike the generic
            // handle and real Addressables, where removing unsubscribes.
            remove { }
        }

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(m_Operation);

        public bool Equals(AsyncOperationHandle other) => ReferenceEquals(m_Operation, other.m_Operation);
        public override bool Equals(object obj) => obj is AsyncOperationHandle h && Equals(h);
        public override int GetHashCode() => m_Operation?.GetHashCode() ?? 0;

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}
