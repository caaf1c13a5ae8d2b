// Stand-in for UnityEngine (the engine, which cannot be had here): game objects, components and
// behaviours, with component lookup, activation, cloning and destruction.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        private bool asset;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // A valid scene for objects in play; an invalid one for assets.
        public Scene scene => InScene ? SceneManager.Current : default(Scene);

        internal bool InScene => transform.parent == null ? !asset : transform.parent.gameObject.InScene;

        // Stand-in only: an asset outside any scene (a prefab): no Update, not seen by physics.
        public static GameObject CreateAsset(string name) => new GameObject(name) { asset = true };

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            if (type == PrimitiveType.Sphere) primitive.AddComponent<SphereCollider>();
            if (type == PrimitiveType.Cube) primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        // Creates the component (non-public constructors too), attaches it and calls its Awake.
        public T AddComponent<T>() where T : Component
        {
            T component;
            try
            {
                component = (T)Activator.CreateInstance(typeof(T), true);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            Attach(component);
            if (component is MonoBehaviour behaviour) Messages.Send(behaviour, "Awake");
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        // The first live component that is a T (subclasses and interfaces match).
        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T found) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Gather(found, includeInactive, 1);
            return found.Count > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Gather(found, includeInactive, int.MaxValue);
            return found.ToArray();
        }

        // Depth first, this object first; inactive objects only when asked for.
        private void Gather<T>(List<T> found, bool includeInactive, int limit)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T match && found.Count < limit) found.Add(match);
            }
            foreach (Transform child in transform.children)
            {
                if (found.Count < limit) child.gameObject.Gather(found, includeInactive, limit);
            }
        }

        // Deactivating calls OnDisable on the running behaviours below and stops their coroutines.
        public void SetActive(bool value)
        {
            MonoBehaviour[] running = value || !active ? new MonoBehaviour[0] : GetComponentsInChildren<MonoBehaviour>();
            active = value;
            foreach (MonoBehaviour behaviour in running)
            {
                if (behaviour.enabled) behaviour.Disabled(true);
            }
        }

        // Copies the object, shallow copies of its components and its children, under parent.
        internal static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Component, Component> map)
        {
            var copy = new GameObject(source.name) { active = source.active };
            Transform from = source.transform, to = copy.transform;
            if (parent != null) to.SetParent(parent, false);
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[from] = to;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var clone = (Component)c.CloneRaw();
                copy.Attach(clone);
                clone.Cloned();
                map[c] = clone;
            }
            foreach (Transform child in from.children.ToArray())
            {
                CloneTree(child.gameObject, to, map);
            }
            return copy;
        }

        // Destroys the children and components too, after their OnDisable and OnDestroy.
        internal override void DestroyNow()
        {
            if (destroyed) return;
            var tree = new List<GameObject>();
            Collect(tree);
            foreach (GameObject g in tree)
            {
                bool wasActive = g.activeInHierarchy;
                foreach (Component c in g.components.ToArray())
                {
                    if (!c.destroyed) c.Destroying(wasActive);
                }
            }
            transform.Detach();
            foreach (GameObject g in tree)
            {
                g.components.ForEach(c => c.MarkDestroyed());
                g.MarkDestroyed();
            }
        }

        private void Collect(List<GameObject> tree)
        {
            tree.Add(this);
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(tree);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null) gameObject.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // This object first, then up the parents.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Not destroyed, on an active scene object.
        internal bool InPlay => !destroyed && gameObject != null && gameObject.InScene && gameObject.activeInHierarchy;

        // Called on the fresh copy Instantiate made.
        internal virtual void Cloned()
        {
        }

        // Called just before the component is destroyed.
        internal virtual void Destroying(bool wasActive)
        {
        }

        internal override void DestroyNow()
        {
            if (destroyed || this is Transform) return;
            Destroying(gameObject != null && gameObject.activeInHierarchy);
            gameObject?.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;

        // Turning a running behaviour off calls its OnDisable.
        public bool enabled
        {
            get => on;
            set
            {
                bool wasRunning = on && gameObject != null && gameObject.activeInHierarchy;
                on = value;
                if (wasRunning && !value) Disabled(false);
            }
        }

        // Called when an enabled behaviour stops running (disabled, or its object deactivated).
        internal virtual void Disabled(bool deactivated)
        {
        }
    }
}
