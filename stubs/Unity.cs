// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, TMPro): only the members
// that the plug-in and the other stand-ins call, written from those calls. Not Unity. EngineLoop at
// the end plays the engine's part: frames, fixed steps, a plain physics step and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;

        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(p.x, p.y, p.z);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            double half = angle * Mathf.Deg2Rad * 0.5;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            var q = Normalize(this);
            float w = Mathf.Clamp(q.w, -1f, 1f);
            angle = 2f * (float)Math.Acos(w) * Mathf.Rad2Deg;
            float s = (float)Math.Sqrt(1f - w * w);
            axis = s < 1e-4f ? Vector3.right : new Vector3(q.x / s, q.y / s, q.z / s);
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 1f - 1e-6f ? 0f : 2f * (float)Math.Acos(d) * Mathf.Rad2Deg;
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float m = (float)Math.Sqrt(Dot(q, q));
            return m < 1e-6f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = Dot(a, b);
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float wa = 1f - t, wb = t;
            if (d < 0.9995f)
            {
                double th = Math.Acos(d), sn = Math.Sin(th);
                wa = (float)(Math.Sin((1f - t) * th) / sn);
                wb = (float)(Math.Sin(t * th) / sn);
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Random
    {
        /// <summary>
        /// The generator has the fixed seed 7, so every run yields the same sequence, unlike Unity,
        /// which seeds its generator differently each run. onUnitSphere normalizes a point drawn
        /// from a cube, so its directions are not spread evenly over the sphere, unlike Unity's.
        /// </summary>
        private static readonly System.Random rng = new System.Random(7);
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static Vector3 onUnitSphere =>
            new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized is var v && v.sqrMagnitude > 0f ? v : Vector3.up;
    }

    public struct LayerMask
    {
        // Layer numbers are the places in this list.
        private static readonly string[] names = { "Default", "Player", "PhysGrabObject", "Enemy" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);

        public static int GetMask(params string[] layers)
        {
            int mask = 0;
            foreach (var n in layers)
                if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public enum ForceMode { Force, Impulse }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
            else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));

        // Hits the nearest solid sphere collider on a masked layer.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var d = direction.normalized;
            bool found = false;
            foreach (var s in Object.FindObjectsOfType<SphereCollider>())
            {
                // Triggers are always skipped here, unlike Unity, where a raycast hits triggers by
                // default.
                if (s.isTrigger || (layerMask & (1 << s.gameObject.layer)) == 0) continue;
                var oc = origin - s.transform.position;
                float b = Vector3.Dot(oc, d), c = oc.sqrMagnitude - s.radius * s.radius, disc = b * b - c;
                if (disc < 0f) continue;
                float t = -b - (float)Math.Sqrt(disc);
                // If the origin is inside a sphere, the far root is used and the ray hits that
                // sphere from within, unlike Unity, which does not detect colliders that contain
                // the ray's origin.
                if (t < 0f) t = -b + (float)Math.Sqrt(disc);
                if (t < 0f || t > maxDistance || (found && t >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { point = origin + d * t, distance = t, collider = s };
                found = true;
            }
            return found;
        }

        // Gravity, then velocity into position and angular velocity into rotation; no collisions.
        internal static void Step(float dt)
        {
            // linearDamping and angularDamping are never applied, and bodies never fall asleep on
            // their own, unlike Unity's physics step.
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic || rb.IsSleeping()) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                rb.position += rb.velocity * dt;
                var w = rb.angularVelocity;
                if (w.sqrMagnitude > 0f)
                    rb.rotation = Quaternion.Normalize(Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rb.rotation);
            }
        }
    }

    public class Object
    {
        internal bool destroyed;
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once, and OnDestroy is never called, unlike Unity, which defers
        /// destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components) c.destroyed = true;
                go.transform.SetParent(null);
                EngineLoop.objects.Remove(go);
                go.destroyed = true;
            }
            else if (obj is Component c && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            EngineLoop.objects.SelectMany(o => o.components).OfType<T>().ToArray();

        // A copy of the object's own components (children are not copied); fields that point at
        // the original's components point at the copy's.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)") { layer = original.layer };
            var map = new Dictionary<Component, Component> { [original.transform] = copy.transform };
            foreach (var c in original.components.Where(c => !(c is Transform)))
            {
                var k = (Component)c.MemberwiseClone();
                k.gameObject = copy;
                if (k is MonoBehaviour mb) { mb.started = false; mb.coroutines = null; }
                map[c] = k;
            }
            foreach (var k in map.Values.Where(k => !(k is Transform)))
                for (var t = k.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(k) is Component v && map.TryGetValue(v, out var mapped)) f.SetValue(k, mapped);
            copy.transform.SetParent(parent);
            copy.transform.SetPositionAndRotation(position, rotation);
            foreach (var k in map.Values.Where(k => !(k is Transform)))
            {
                copy.components.Add(k);
                EngineLoop.Call(k, "Awake");
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            EngineLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<(IEnumerator routine, float until)> coroutines;

        // Runs the routine to its first yield now, then once a frame after Update.
        public void StartCoroutine(IEnumerator routine)
        {
            if (coroutines == null) coroutines = new List<(IEnumerator, float)>();
            var entry = (routine, 0f);
            if (EngineLoop.Resume(ref entry)) coroutines.Add(entry);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class Transform : Component
    {
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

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

        public Transform parent => parentTransform;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        // Keeps the world pose, as Unity's SetParent does by default.
        public void SetParent(Transform p)
        {
            var pos = position;
            var rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            position = pos;
            rotation = rot;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public class Rigidbody : Component
    {
        private Vector3 linear, angular;
        private bool sleeping;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // Setting a motion wakes the body, as in Unity.
        public Vector3 velocity { get => linear; set { linear = value; if (value.sqrMagnitude > 0f) sleeping = false; } }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get => angular; set { angular = value; if (value.sqrMagnitude > 0f) sleeping = false; } }

        public void Sleep() { sleeping = true; linear = angular = Vector3.zero; }
        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;

        // A unit inertia: the torque of the force about the body's position turns it.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            if (isKinematic) return;
            float scale = (mode == ForceMode.Impulse ? 1f : Time.fixedDeltaTime) / mass;
            velocity += force * scale;
            angularVelocity += Vector3.Cross(position - this.position, force) * scale;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class HingeJoint : Component { }

    public class Collision
    {
        public readonly Collider collider;
        public Collision(Collider collider) { this.collider = collider; }
    }

    public class Camera : Behaviour { }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
    }

    // The engine's part: each frame runs Start where due, fixed steps (FixedUpdate, then physics),
    // Update, coroutines and LateUpdate on every active behaviour.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        public static float FrameTime = 1f / 60f;
        public static IReadOnlyList<GameObject> Objects => objects;

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameTime) Frame();
        }

        public static void Frame()
        {
            Time.unscaledTime += FrameTime;
            Time.time += FrameTime * Time.timeScale;
            foreach (var mb in Active().Where(m => !m.started))
            {
                mb.started = true;
                Call(mb, "Start");
            }
            // Time.time is not changed inside these steps, so FixedUpdate sees the frame's time,
            // unlike Unity, where Time.time in FixedUpdate returns fixedTime.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Each("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Time.deltaTime = FrameTime * Time.timeScale;
            Each("Update");
            // Coroutines of a disabled behaviour pause here, unlike Unity, where disabling a
            // MonoBehaviour leaves its coroutines running.
            foreach (var mb in Active().Where(m => m.coroutines != null))
            {
                for (int i = 0; i < mb.coroutines.Count; i++)
                {
                    var entry = mb.coroutines[i];
                    if (Resume(ref entry)) mb.coroutines[i] = entry;
                    else mb.coroutines.RemoveAt(i--);
                }
            }
            Each("LateUpdate");
        }

        internal static bool Resume(ref (IEnumerator routine, float until) entry)
        {
            if (Time.unscaledTime < entry.until) return true;
            if (!entry.routine.MoveNext()) return false;
            // Only WaitForSecondsRealtime delays a routine; any other yielded value resumes it on
            // the next frame.
            entry.until = entry.routine.Current is WaitForSecondsRealtime w ? Time.unscaledTime + w.seconds : 0f;
            return true;
        }

        private static MonoBehaviour[] Active() =>
            objects.ToArray().SelectMany(o => o.components.ToArray()).OfType<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToArray();

        private static void Each(string method)
        {
            foreach (var mb in Active())
                if (mb.isActiveAndEnabled && mb.started) Call(mb, method);
        }

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try
            {
                m?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[engine] {c.GetType().Name}.{method} threw: {e.InnerException}");
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // The namespace the plug-in imports; nothing in it is called.
    public static class SceneManager { }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
        public UnityEngine.Color color;
    }
}
