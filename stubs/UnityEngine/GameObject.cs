// Stand-in for the game engine (namespace UnityEngine), which cannot run here: a GameObject owns its
// components and a Transform; AddComponent calls the component's Awake and SendMessage calls a
// method on each component, as the engine does, so that a host's part can run frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane
    }

    public sealed class GameObject : Object
    {
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform
        {
            get { return GetComponent<Transform>(); }
        }

        public static GameObject Find(string name)
        {
            return FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().FirstOrDefault(go => go.name == name);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var gameObject = new GameObject(type.ToString());
            gameObject.AddComponent<MeshFilter>().sharedMesh = Mesh.BuiltIn(type.ToString());
            return gameObject;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(type.IsInstanceOfType);
        }

        public Component GetComponent(string type)
        {
            return components.FirstOrDefault(c => c.GetType().Name == type || c.GetType().FullName == type);
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            return Attach(componentType, null);
        }

        Component Attach(Type componentType, Component copyFrom)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.owner = this;
            components.Add(component);
            if (copyFrom != null)
            {
                // Every instance field declared on the component's type and its bases, up to but
                // not including Component, is copied as is, private and non-serialized ones
                // included. References are not redirected to the copy's hierarchy. Unity's
                // Instantiate copies only serialized fields and points references inside the
                // cloned hierarchy at the copies.
                for (var type = componentType; type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(component, field.GetValue(copyFrom));
                    }
                }
            }
            Call(component, "Awake");
            return component;
        }

        /// <summary>
        /// A message that no component answers is silently ignored here. Unity's SendMessage by
        /// default logs an error when there is no receiver.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                if (component)
                {
                    Call(component, methodName);
                }
            }
        }

        static void Call(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName, AnyInstance, null, Type.EmptyTypes, null);
            try
            {
                if (method != null)
                {
                    method.Invoke(component, null);
                }
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
        }

        internal override void Destroy()
        {
            var transform = this.transform;
            for (int i = transform.childCount - 1; i >= 0; --i)
            {
                DestroyImmediate(transform.GetChild(i).gameObject);
            }
            transform.parent = null;
            foreach (var component in components.ToArray())
            {
                DestroyImmediate(component);
            }
            base.Destroy();
        }

        internal override Object Clone()
        {
            var copy = new GameObject(name);
            var source = transform;
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;
            foreach (var component in components.Where(c => !(c is Transform)))
            {
                copy.Attach(component.GetType(), component);
            }
            for (int i = 0; i < source.childCount; ++i)
            {
                ((GameObject)source.GetChild(i).gameObject.Clone()).transform.parent = copy.transform;
            }
            return copy;
        }
    }
}
