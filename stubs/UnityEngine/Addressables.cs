// Stand-in for Unity's Addressables and ResourceManager async handles (not Unity's code): assets come
// from a key registry the host fills; loads complete on the next engine frame or on WaitForCompletion.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    internal abstract class OperationBase
    {
        public string debugName;
        public AsyncOperationStatus status;
        public bool done, released;
        public Exception exception;
        public abstract object ResultObject { get; }
        public abstract void Finish();
        public event Action<OperationBase> completedAny;
        protected void RaiseAny() => completedAny?.Invoke(this);
    }

    internal sealed class LoadOperation<T> : OperationBase
    {
        public T result;
        public Func<(bool ok, T value, Exception error)> load;
        public event Action<AsyncOperationHandle<T>> completed;
        public TaskCompletionSource<T> tcs;
        public override object ResultObject => result;

        public override void Finish()
        {
            if (done) return;
            var (ok, value, error) = load();
            result = value; status = ok ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed; exception = error;
            done = true;
            if (!ok) Debug.LogError(error);
            tcs?.TrySetResult(result);
            var handle = new AsyncOperationHandle<T>(this);
            var callbacks = completed; completed = null;
            callbacks?.Invoke(handle);
            RaiseAny();
        }

        public void AddCompleted(Action<AsyncOperationHandle<T>> callback)
        {
            if (done) callback?.Invoke(new AsyncOperationHandle<T>(this)); else completed += callback;
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly LoadOperation<TObject> op;
        internal AsyncOperationHandle(LoadOperation<TObject> op) => this.op = op;

        LoadOperation<TObject> Op => op != null && !op.released ? op : throw new Exception("Attempting to use an invalid operation handle");
        public bool IsValid() => op != null && !op.released;
        public bool IsDone => !IsValid() || op.done;
        public TObject Result => Op.result;
        public Exception OperationException => Op.exception;
        public Task<TObject> Task
        {
            get
            {
                var o = Op;
                if (o.tcs == null) { o.tcs = new TaskCompletionSource<TObject>(); if (o.done) o.tcs.TrySetResult(o.result); }
                return o.tcs.Task;
            }
        }
        public event Action<AsyncOperationHandle<TObject>> Completed { add => Op.AddCompleted(value); remove => Op.completed -= value; }
        public TObject WaitForCompletion() { Op.Finish(); return op.result; }
        public void Release() { if (IsValid()) op.released = true; }

        // Yielding the handle in a coroutine waits until it is done.
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.op);
        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(op, other.op);
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => op?.GetHashCode() ?? 0;
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly OperationBase op;
        internal AsyncOperationHandle(OperationBase op) => this.op = op;
        public bool IsValid() => op != null && !op.released;
        public bool IsDone => !IsValid() || op.done;
        public object Result => IsValid() ? op.ResultObject : throw new Exception("Attempting to use an invalid operation handle");
        public Exception OperationException => op?.exception;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(op as LoadOperation<T> ?? throw new InvalidCastException("Cannot convert the handle to " + typeof(T).Name));
        public object WaitForCompletion() { op?.Finish(); return op?.ResultObject; }
        public event Action<AsyncOperationHandle> Completed
        {
            add { var cb = value; var self = this; if (op.done) cb(self); else op.completedAny += _ => cb(self); }
            // Removing a callback does nothing here, so it still runs on completion; in
            // Addressables, removing it takes the callback off the handle.
            remove { }
        }
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public class OperationException : Exception
    {
        public OperationException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}

namespace UnityEngine.ResourceManagement.Exceptions
{
    public class InvalidKeyException : ResourceManagement.AsyncOperations.OperationException
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type)
            : base("No Location found for Key=" + key + ", Type=" + (type?.ToString() ?? "")) { Key = key; Type = type; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, Object> registry = new(StringComparer.Ordinal);
        static readonly List<OperationBase> pending = new();
        static bool hooked;
        static Addressables() => RoR2.GameAssets.Register();

        // Stand-in registry: the host maps addressable keys to assets.
        public static void Register(string key, Object asset) => registry[key] = asset;
        public static bool Unregister(string key) => registry.Remove(key);
        // Stand-in read-back: every key asked for, in order.
        public static readonly List<string> RequestedKeys = new();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string name = key?.ToString();
            RequestedKeys.Add(name);
            var op = new LoadOperation<TObject> { debugName = "Resource<" + typeof(TObject).Name + ">(" + name + ")" };
            op.load = () =>
            {
                if (name != null && registry.TryGetValue(name, out var asset) && asset)
                {
                    if (asset is TObject typed) return (true, typed, null);
                    if (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(TObject)) && go.GetComponent(typeof(TObject)) is TObject c) return (true, c, null);
                }
                return (false, default, new ResourceManagement.Exceptions.InvalidKeyException(key, typeof(TObject)));
            };
            Queue(op);
            return new AsyncOperationHandle<TObject>(op);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();
        public static void Release(AsyncOperationHandle handle) { if (handle.IsValid()) handle.op.released = true; }
        /// <summary>
        /// Releasing by asset does nothing here; Addressables finds the load that gave that asset
        /// and releases it.
        /// </summary>
        public static void Release<TObject>(TObject obj) { }

        // Loads finish at the start of the next engine frame, as they would asynchronously.
        static void Queue(OperationBase op)
        {
            if (!hooked)
            {
                hooked = true;
                Engine.BeforeFixedStep += Flush;
                Engine.BeforeUpdate += Flush;
            }
            pending.Add(op);
        }

        static void Flush()
        {
            if (pending.Count == 0) return;
            var due = pending.ToArray();
            pending.Clear();
            foreach (var op in due) if (!op.released) op.Finish();
        }
    }
}
