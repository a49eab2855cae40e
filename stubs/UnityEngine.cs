// Stand-in for the rest of the Unity engine that the plugin touches (UnityEngine and its
// Rendering, InputSystem and SceneManagement namespaces): the frame loop, time, input, physics
// ray casts over box colliders, cameras, lights, renderers, particles and immediate-mode GUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum KeyCode { None, Tab, Escape, Space, A, D, F, S, W, PageUp, PageDown, F6, F11, F12, LeftShift, LeftControl, Mouse0 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum LightType { Spot, Directional, Point }
    public enum FontStyle { Normal, Bold }
    public enum EventType { Layout, Repaint }

    public static class Time
    {
        public const float Step = 1f / 60f;
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime => Step;
        public static float deltaTime => Step;
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; internal set; } = true;
        public static string unityVersion => "stand-in";
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void LogError(object message) => System.Console.WriteLine(message);
    }

    // Holds what the host sets for the frame: keys and gamepad buttons by name, mouse and sticks.
    public static class Input
    {
        private static HashSet<string> s_held = new HashSet<string>(), s_before = new HashSet<string>();
        public static Vector2 mouseDelta { get; private set; }
        public static Vector2 leftStick, rightStick;

        public static void SetFrame(IEnumerable<string> held, Vector2 mouse)
        {
            s_before = s_held;
            s_held = new HashSet<string>(held);
            mouseDelta = mouse;
        }
        public static bool GetKey(string name) => s_held.Contains(name);
        public static bool GetKeyDown(string name) => s_held.Contains(name) && !s_before.Contains(name);
        public static bool GetKey(KeyCode key) => GetKey(key.ToString());
        public static bool GetKeyDown(KeyCode key) => GetKeyDown(key.ToString());
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool anyKey => s_held.Any(name => Enum.TryParse(name, out KeyCode _));
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 center, size = Vector3.one;
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class BoxCollider : Collider { }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        public static void SyncTransforms() { }

        // The nearest enabled collider box on the mask that the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = new RaycastHit { distance = maxDistance };
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) ||
                    (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                float distance = Entry(collider.bounds, origin, direction);
                if (distance <= hit.distance)
                    hit = new RaycastHit { collider = collider, distance = distance, point = origin + direction * distance };
            }
            return hit.collider != null;
        }

        private static float Entry(Bounds box, Vector3 origin, Vector3 direction)
        {
            float near = 0f, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] low = { box.min.x, box.min.y, box.min.z }, high = { box.max.x, box.max.y, box.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < low[axis] || o[axis] > high[axis]) return float.MaxValue;
                    continue;
                }
                float a = (low[axis] - o[axis]) / d[axis], b = (high[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
            }
            return near <= far ? near : float.MaxValue;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "character", "Water", "UI", "item",
            "Default_small", "piece", "piece_nonsolid", "terrain", "static_solid", "vehicle" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 65f, nearClipPlane = 0.3f;
    }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float intensity, range, spotAngle;
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { name = shader.name; }
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public int particleCount { get; private set; }
        public int maxParticles = 200;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Clear() => particleCount = 0;
        public void Emit(int count) => particleCount = Math.Min(maxParticles, particleCount + count);
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize = 13;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor; }
        public float CalcHeight(GUIContent content, float width) => content.text.Split('\n').Length * fontSize * 1.25f;
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.Scale(Vector3.one);
        public static Color color = Color.white;
        // The labels drawn in this frame's OnGUI, for the host to read.
        public static readonly List<string> Labels = new List<string>();
        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public class Event
    {
        public EventType type;
        public static Event current { get; } = new Event();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        private readonly string _name;
        internal ButtonControl(string name) { _name = name; }
        public bool isPressed => Input.GetKey(_name);
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();
        public ButtonControl leftStickButton { get; } = new ButtonControl("PadLeftStick");
        public ButtonControl rightStickButton { get; } = new ButtonControl("PadRightStick");
        public ButtonControl rightTrigger { get; } = new ButtonControl("PadRightTrigger");
    }
}

namespace UnityEngine.SceneManagement
{
    // The engine's loop: Awake on add, then each frame Update, coroutines, LateUpdate and OnGUI
    // on enabled behaviours; the message methods are found by reflection, as Unity does.
    public static class SceneManager
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime += Time.Step;
            MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>()
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0).ToArray();
            Broadcast(behaviours, "Update");
            foreach (Coroutine coroutine in Coroutines.Where(c => c.StartFrame < Time.frameCount).ToArray())
                if (!coroutine.Owner || !coroutine.Owner.gameObject.activeInHierarchy || !coroutine.Routine.MoveNext()) Coroutines.Remove(coroutine);
            Broadcast(behaviours, "LateUpdate");
            GUI.Labels.Clear();
            Event.current.type = EventType.Repaint;
            Broadcast(behaviours, "OnGUI");
        }

        public static void SetFocus(bool focused)
        {
            Application.isFocused = focused;
            Broadcast(Object.FindObjectsOfType<MonoBehaviour>(), "OnApplicationFocus", focused);
        }

        public static void Reset()
        {
            foreach (GameObject root in Objects.Where(o => !o.transform.parent).ToArray()) Object.Destroy(root);
            Coroutines.Clear();
            Application.isFocused = true;
            Input.SetFrame(new string[0], Vector2.zero);
        }

        private static void Broadcast(MonoBehaviour[] behaviours, string message, params object[] arguments)
        {
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour.isActiveAndEnabled) Send(behaviour, message, arguments);
        }

        internal static void Send(Component target, string message, params object[] arguments)
        {
            var key = (target.GetType(), message);
            if (!Methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = target.GetType(); type != null && method == null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, arguments.Select(a => a.GetType()).ToArray(), null);
                Methods[key] = method;
            }
            // As in Unity, an exception in one message is logged and the frame goes on.
            try { method?.Invoke(target, arguments); }
            catch (TargetInvocationException error) { Debug.LogError(error.InnerException); }
        }
    }
}
