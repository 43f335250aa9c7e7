// Stand-in for the Unity engine's core (objects, the scene, the player loop, time, input, camera,
// physics, canvas), written from what src/ calls. Nothing is rendered. Host is the host side's
// handle: it runs frames, presses keys, loads a level and resets the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        string ownName = "";

        public Object() { Live.Add(this); }
        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        // As in the engine, a destroyed object compares equal to null.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Removal is immediate here; Unity destroys at the end of the current frame, so there the
        /// object still tests as alive until then.
        /// </summary>
        public static void Destroy(Object o) { if (!Dead(o)) o.Remove(); }
        internal virtual void Remove() { destroyed = true; Live.Remove(this); }

        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).kept = true;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool kept;
        bool active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        Component Attach(Component c) { c.go = this; Components.Add(c); return c; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type));
            // Awake runs even on an inactive GameObject and OnEnable is never called; Unity waits
            // for activation before Awake and calls OnEnable after it.
            if (c is MonoBehaviour) Host.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// No OnEnable or OnDisable is sent to the components, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal override void Remove()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Remove();
            transform.SetParent(null, false);
            foreach (var c in Components.ToArray()) c.Remove();
            base.Remove();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go?.name ?? ""; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        internal override void Remove() { go.Components.Remove(this); base.Remove(); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 localEulerAngles;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored; position stays as it is either way.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Host.Pressed.Contains(key);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Starts Locked with the cursor hidden; Unity starts unlocked with it visible.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 screen, whatever the window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only built-in layers have names here; Unity also returns the names set in the project's
        /// layer settings.
        /// </summary>
        public static string LayerToName(int layer) => layer switch
        {
            0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => "",
        };
    }

    /// <summary>A plain pinhole camera looking along +z from its position (vertical field of view 60°, 16:9).</summary>
    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled, active camera; Unity picks the one tagged MainCamera.
        /// </summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var d = p - transform.position;
            float h = 2f * d.z * (float)Math.Tan(Math.PI / 6);
            return new Vector3(0.5f + d.x / (h * 16f / 9f), 0.5f + d.y / h, d.z);
        }
    }

    public class SphereCollider : Component
    {
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Transform transform;
        public float distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>Hits the nearest sphere collider on the layers of the mask along the ray, within the distance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The query argument is ignored and only sphere colliders are tested; Unity checks
            // every collider shape and can skip triggers.
            hit = default;
            bool found = false;
            foreach (var s in Object.Live.OfType<SphereCollider>())
            {
                if (!s.gameObject.activeInHierarchy || (layerMask & (1 << s.gameObject.layer)) == 0) continue;
                var oc = s.transform.position - origin;
                float along = Vector3.Dot(oc, direction), off2 = Vector3.Dot(oc, oc) - along * along, r2 = s.radius * s.radius;
                if (off2 > r2) continue;
                // A ray starting inside a sphere hits its far side at along + half; Unity reports
                // no hit for a collider the ray starts inside.
                float half = (float)Math.Sqrt(r2 - off2), at = along - half < 0f ? along + half : along - half;
                if (at < 0f || at > maxDistance || (found && at >= hit.distance)) continue;
                hit = new RaycastHit { transform = s.transform, distance = at };
                found = true;
            }
            return found;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    /// <summary>The host's side of the engine: the player loop, keys, clicks, level loads.</summary>
    public static class Host
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            // As in the engine, an exception is logged and the loop goes on.
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(c.GetType().Name + "." + method + ": " + e.InnerException); }
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        static void Each(string method)
        {
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToList()) if (Runs(b)) Call(b, method);
        }

        /// <summary>
        /// Runs one frame of that length: Start before a component's first Update, then Update,
        /// LateUpdate and OnGUI (once for each pressed key as KeyDown, once for the host's click
        /// or slide, then once to draw). The keys are down in this frame.
        /// </summary>
        public static void Frame(float seconds, params KeyCode[] keys)
        {
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Pressed.Clear();
            Pressed.UnionWith(keys);
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToList())
                if (Runs(b) && !b.started) { b.started = true; Call(b, "Start"); }
            Each("Update");
            Each("LateUpdate");
            foreach (var k in keys) OnGUI(new Event { type = EventType.KeyDown, keyCode = k }, false);
            if (GUI.PendingClick >= 0 || GUI.PendingSlide >= 0) OnGUI(new Event { type = EventType.MouseUp }, true);
            OnGUI(new Event { type = EventType.Repaint }, false);
            Pressed.Clear();
        }

        static void OnGUI(Event e, bool click)
        {
            GUI.Begin(e, click);
            Each("OnGUI");
        }

        /// <summary>Lets that much time pass in frames of 0.05 s.</summary>
        public static void Wait(float seconds)
        {
            for (int n = (int)Math.Round(seconds / 0.05f); n > 0; n--) Frame(0.05f);
        }

        /// <summary>A level load: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadLevel()
        {
            foreach (var g in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.kept).ToList()) Object.Destroy(g);
        }

        /// <summary>The clicks and slider moves the host asks for, and what the last frame's OnGUI drew.</summary>
        public static IReadOnlyList<GUI.Control> Drawn => GUI.Drawn;
        public static void Click(int control) => GUI.PendingClick = control;
        public static void Slide(int control, float value) { GUI.PendingSlide = control; GUI.SlideValue = value; }

        /// <summary>An empty scene at time 0, single player, nothing pressed.</summary>
        public static void Reset()
        {
            foreach (var o in Object.Live.ToList()) o.destroyed = true;
            Object.Live.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            GUI.Reset();
            Photon.Pun.PhotonNetwork.Reset();
            SemiFunc.Reset();
        }
    }
}
