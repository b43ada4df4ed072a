// Stand-in for the game engine (namespace UnityEngine), which cannot run here: not the engine itself,
// only the members that the save/load library and its example call. It keeps a registry of live
// objects; a destroyed object compares equal to null and is false as a bool, as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        string objectName = string.Empty;
        bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName()
        {
            return objectName;
        }

        internal virtual void SetName(string value)
        {
            objectName = value;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.Destroy();
            }
        }

        internal virtual void Destroy()
        {
            destroyed = true;
            live.Remove(this);
        }

        /// <summary>
        /// Given a child object, this stub marks its root to survive level loads. Unity keeps only
        /// root objects and warns when given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var component = target as Component;
            var gameObject = component != null ? component.gameObject : target as GameObject;
            if (gameObject != null)
            {
                var root = gameObject.transform;
                while (root.parent != null)
                {
                    root = root.parent;
                }
                root.gameObject.keepOnLoad = true;
            }
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return live.Where(type.IsInstanceOfType).ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.Clone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            live.Add(copy);
            return copy;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Returns the same live objects as FindObjectsOfType. Unity's version also returns assets
        /// and inactive and hidden objects.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.FindObjectsOfType(type);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
