// Stand-in for the Unity engine's scene: objects, game objects, components, the transform hierarchy,
// Animator and Camera, and Engine, the frame loop that Unity runs and that the example and tests step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.AI;

namespace UnityEngine
{
    public class Object
    {
        private string ownName;

        // A component goes by its game object's name, as in Unity.
        public string name
        {
            get => this is Component c ? c.gameObject.name : ownName;
            set
            {
                if (this is Component c) c.gameObject.name = value;
                else ownName = value;
            }
        }

        /// <summary>Takes a game object out of the scene.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, true);
                Engine.Objects.Remove(go);
            }
        }
    }

    public enum PrimitiveType
    {
        Cube
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = Attach(new Transform());
            Engine.Objects.Add(this);
        }

        /// <summary>Adds the component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>A cube with a mesh and a renderer that carries the default material.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Standard")) { name = "Default-Material" };
            return go;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        /// <summary>This object's components of type T and those of every object below it.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found)
        {
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (Transform child in t.Children) Collect(child, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Camera : Behaviour
    {
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely
    }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>True for this transform itself and for anything it sits below.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        // Local point to world: scale, rotate, move, then the same for every parent.
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    /// <summary>
    /// The engine's frame loop, which the example and tests step: Start once on each new
    /// behaviour, then Update on all, the navigation agents, then LateUpdate on all. The
    /// messages are found by name, private ones too, as Unity does.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly HashSet<Behaviour> Started = new HashSet<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (Behaviour b in Behaviours())
            {
                if (Started.Add(b)) Call(b, "Start");
            }
            // A behaviour added during this frame's Start waits for its own Start next frame.
            foreach (Behaviour b in Behaviours().Where(Started.Contains)) Call(b, "Update");
            foreach (NavMeshAgent agent in All<NavMeshAgent>()) agent.Move(deltaTime);
            foreach (Behaviour b in Behaviours().Where(Started.Contains)) Call(b, "LateUpdate");
        }

        /// <summary>Empties the scene and sets the clock back to 0.</summary>
        public static void Clear()
        {
            Objects.Clear();
            Started.Clear();
            Time.time = 0f;
        }

        /// <summary>Every component of type T in the scene.</summary>
        public static List<T> All<T>() => Objects.SelectMany(o => o.Components.OfType<T>()).ToList();

        private static List<Behaviour> Behaviours() => All<Behaviour>().Where(b => b.enabled).ToList();

        internal static void Call(Component component, string message)
        {
            Type type = component.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            method?.Invoke(component, null);
        }
    }
}
