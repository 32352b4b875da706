// Stand-in for the Unity engine: UnityEngine.Object (identity, destroyed-is-null, Destroy, Instantiate, Find), EntityId, HideFlags.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public struct EntityId : IEquatable<EntityId>
    {
        readonly int m_Id;
        internal EntityId(int id) { m_Id = id; }
        public bool Equals(EntityId other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is EntityId e && e.m_Id == m_Id;
        public override int GetHashCode() => m_Id;
        public override string ToString() => m_Id.ToString();
    }

    public class Object
    {
        internal int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object()
        {
            Host.Register(this);
        }

        public string name
        {
            get
            {
                if (this is Component c && c.m_GameObject != null) return c.m_GameObject.name;
                return m_Name;
            }
            set
            {
                if (this is Component c && c.m_GameObject != null) { c.m_GameObject.name = value; return; }
                m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public EntityId GetEntityId() => new EntityId(m_InstanceID);

        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, (Object)other);
        }
        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => IsAlive(exists);

        protected internal virtual void OnDestroyInternal() { }

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            Host.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, so any live object is
        /// destroyed at once. Unity refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            Host.DestroyNow(obj);
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);

        // ---- finding ----
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// The sortMode argument is ignored in this stub, so results come in whatever order
        /// Host.Find yields. Unity sorts them by instance ID when FindObjectsSortMode.InstanceID is
        /// asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Host.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// sortMode is ignored here as well, unlike Unity's InstanceID sorting.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Host.Find(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (var o in Host.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) return (T)o;
            return null;
        }
    }
}
