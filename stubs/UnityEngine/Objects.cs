// Stand-in for UnityEngine's object model: Object with Unity's destroyed-equals-null rule, a scene
// registry of live GameObjects, components, the Transform hierarchy, Time (advanced by the host),
// the Animator's humanoid bone map and HumanBodyBones with Unity's numbers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        /// <summary>
        /// Counts up from 1 here, while Unity gives objects created at run time negative instance
        /// IDs.
        /// </summary>
        private readonly int _instanceId = ++_lastInstanceId;
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _instanceId;

        internal virtual bool alive => !destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || !o.alive;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _instanceId;

        /// <summary>Destroys at once (Unity waits for the end of the frame); children go with a GameObject.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy() => destroyed = true;

        /// <summary>
        /// Looks only at components, so FindObjectsOfType&lt;GameObject&gt;() gives an empty array
        /// here, while Unity returns the GameObjects themselves.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.Live.ToArray().SelectMany(g => g.components.ToArray()).OfType<T>().Where(c => c != null).ToArray();

        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Live.Add(this);
        }

        public GameObject() : this("New Game Object") { }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => alive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.OnAttached();
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c.alive);

        public T GetComponentInChildren<T>() where T : Component => transform.GetComponentInChildren<T>();

        /// <summary>Gives the shape's renderer, mesh filter and collider, as Unity does.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            primitive.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: primitive.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: primitive.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad fall to a BoxCollider here, while Unity gives both a
                // MeshCollider.
                default: primitive.AddComponent<BoxCollider>(); break;
            }
            return primitive;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            Live.Remove(this);
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.parent?.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal override bool alive => !destroyed && gameObject != null && !gameObject.destroyed;

        internal virtual void OnAttached() { }

        /// <summary>
        /// A Transform is destroyed and removed here like any other component, while Unity refuses
        /// to destroy a Transform and logs an error.
        /// </summary>
        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.components.Remove(this);
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : Component => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(transform, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>().Where(c => c.alive));
            foreach (Transform child in t.children) Collect(child, found, includeInactive);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Local pose (position, rotation, scale) under a parent; world values are composed on read.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        private Quaternion _localRotation = Quaternion.identity;

        /// <summary>Stored normalized, as Unity stores it, so rounding never builds up.</summary>
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.Normalized(); }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(SafeDivide(worldScale.x, parentScale.x), SafeDivide(worldScale.y, parentScale.y), SafeDivide(worldScale.z, parentScale.z));
        }

        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }

        /// <summary>Product of the scales up the chain; approximate under rotation, as Unity's is.</summary>
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent != null ? _parent.TransformPoint(inParent) : inParent;
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, vector);
            return _parent != null ? _parent.TransformVector(v) : v;
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent != null ? _parent.InverseTransformPoint(point) : point;
            return Unscale(Quaternion.Inverse(localRotation) * (inParent - localPosition));
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = _parent != null ? _parent.InverseTransformVector(vector) : vector;
            return Unscale(Quaternion.Inverse(localRotation) * inParent);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        /// <summary>A zero scale axis maps to zero instead of infinity.</summary>
        private Vector3 Unscale(Vector3 v)
            => new Vector3(SafeDivide(v.x, localScale.x), SafeDivide(v.y, localScale.y), SafeDivide(v.z, localScale.z));

        private static float SafeDivide(float value, float divisor) => divisor != 0f ? value / divisor : 0f;
    }

    /// <summary>Advanced by the host, as the engine does each frame.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static int frameCount { get; set; }
    }

    public class Animator : Behaviour
    {
        /// <summary>The avatar's humanoid mapping, filled by whoever builds the avatar.</summary>
        public readonly Dictionary<HumanBodyBones, Transform> boneMap = new Dictionary<HumanBodyBones, Transform>();

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < HumanBodyBones.Hips || humanBoneId >= HumanBodyBones.LastBone)
                throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            return boneMap.TryGetValue(humanBoneId, out Transform bone) && bone != null ? bone : null;
        }
    }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13,
        RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19,
        RightToes = 20, LeftEye = 21, RightEye = 22, Jaw = 23,
        LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26,
        LeftIndexProximal = 27, LeftIndexIntermediate = 28, LeftIndexDistal = 29,
        LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32,
        LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35,
        LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38,
        RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41,
        RightIndexProximal = 42, RightIndexIntermediate = 43, RightIndexDistal = 44,
        RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47,
        RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50,
        RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53,
        UpperChest = 54, LastBone = 55
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Font : Object { }

    public static class Resources
    {
        /// <summary>The engine's built-in fonts.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
            => path == "Arial.ttf" || path == "LegacyRuntime.ttf" ? new T { name = path } : null;
    }
}
