// Stand-in for UnityEngine (the engine, which cannot be had here): the base object with its null
// semantics, cloning and deferred destruction, scriptable objects and the registry of live objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Base of every engine object. A destroyed object compares equal to null.
    public class Object
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<(Object target, double due)> pending = new List<(Object, double)>();
        private string objectName = string.Empty;
        internal bool destroyed;

        public Object() => Live.Add(this);

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Clone(original, null);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) (t.position, t.rotation) = (position, rotation);
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent);

        // Game objects (also a component's) are copied whole, active, in the scene, with Awake; others shallowly.
        private static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (original == null) throw new ArgumentException("The object to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneRaw();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Component, Component>();
            GameObject root = GameObject.CloneTree(source, parent, map);
            root.name = source.name + "(Clone)";
            root.SetActive(true);
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Messages.Send(behaviour, "Awake");
            }
            return original is GameObject ? (T)(Object)root : (T)(Object)map[(Component)(Object)original];
        }

        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            Live.Add(copy);
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Destroys the object at the end of the frame loop's step, or once t seconds have passed.
        public static void Destroy(Object obj, float t)
        {
            if (!ReferenceEquals(obj, null)) pending.Add((obj, t > 0f ? FrameLoop.Clock + t : double.NegativeInfinity));
        }

        // Nothing to do: the stand-in's one scene keeps its objects on a load.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // Carries out the due destructions, including those asked for while doing so.
        internal static void ProcessDestroys()
        {
            int i;
            while ((i = pending.FindIndex(p => p.due <= FrameLoop.Clock + 1e-9)) >= 0)
            {
                Object target = pending[i].target;
                pending.RemoveAt(i);
                target.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        // Every live object of the type: scene objects, assets and inactive ones.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.FindAll(o => o is T).ConvertAll(o => (T)o).ToArray();
    }
}
