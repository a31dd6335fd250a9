// Stands in for the Unity engine's objects, behaviours, input, IMGUI and line rendering. The engine
// can't be had here: nothing is rendered. The stand-in game runs the frame loop over these objects
// and prints what they would draw.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;

    /// <summary>There is one scene here and it is never unloaded, so every object already lives on.</summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static void Destroy(Object obj)
    {
        if (obj.destroyed) return;
        obj.destroyed = true;
        if (obj is GameObject gameObject)
        {
            GameObject.Live.Remove(gameObject);
            foreach (Component component in gameObject.components) Destroy(component);
        }
        else if (obj is MonoBehaviour behaviour) behaviour.SendMessage("OnDestroy");
    }

    /// <summary>All components of type T on live, active GameObjects.</summary>
    public static T[] FindObjectsOfType<T>() where T : Component =>
        GameObject.Live.Where(o => o.activeSelf).SelectMany(o => o.components.OfType<T>()).Where(c => c).ToArray();

    public static implicit operator bool(Object? obj) => obj is not null && !obj.destroyed;
}

public sealed class GameObject : Object
{
    /// <summary>The scene: every GameObject made and not destroyed.</summary>
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> components = new();
    public readonly string name;
    public readonly Transform transform;
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        Live.Add(this);
    }

    public T AddComponent<T>() where T : Component
    {
        bool behaviour = typeof(MonoBehaviour).IsAssignableFrom(typeof(T));
        if (behaviour && !ClassInjector.Registered.Contains(typeof(T)))
            throw new NotSupportedException($"{typeof(T).FullName} is not registered in IL2CPP; AddComponent cannot create it.");
        var component = (T)(behaviour ? Activator.CreateInstance(typeof(T), IntPtr.Zero)! : Activator.CreateInstance(typeof(T), true)!);
        component.gameObject = this;
        components.Add(component);
        if (component is MonoBehaviour created) created.SendMessage("Awake");
        return component;
    }

    public void SetActive(bool value) => activeSelf = value;
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
}

public class MonoBehaviour : Component
{
    public MonoBehaviour(IntPtr pointer) { }

    /// <summary>Calls this behaviour's method of that name, public or not, as the engine calls its messages.</summary>
    public void SendMessage(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
}

public sealed class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;

    internal Transform() { }

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
}

public sealed class Rigidbody : Component
{
    public Vector3 linearVelocity;
}

public sealed class Camera : Component
{
    /// <summary>No camera renders here, so there is no main camera.</summary>
    public static Camera? main => null;
}

public sealed class Shader : Object
{
    public readonly string name;

    private Shader(string name) => this.name = name;

    public static Shader Find(string name) => new(name);
}

public sealed class Material : Object
{
    public readonly Shader shader;

    public Material(Shader shader) => this.shader = shader;
}

public sealed class LineRenderer : Component
{
    private Vector3[] positions = Array.Empty<Vector3>();
    public bool loop;
    public bool useWorldSpace = true;
    public int numCapVertices;
    public float widthMultiplier = 1f;
    public Material? material;
    public Color startColor = Color.white;
    public Color endColor = Color.white;

    public int positionCount
    {
        get => positions.Length;
        set => Array.Resize(ref positions, value);
    }

    public void SetPosition(int index, Vector3 position) => positions[index] = position;

    public Vector3 GetPosition(int index) => positions[index];
}

/// <summary>Set by the game loop at the start of each frame.</summary>
public static class Time
{
    public static float unscaledTime;
    public static float deltaTime;
}

public enum KeyCode
{
    None, Backspace, Return, Escape, Space,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

/// <summary>The game loop sets the keys pressed and the wheel notches for one frame.</summary>
public static class Input
{
    public static readonly HashSet<KeyCode> keysDown = new();
    public static Vector2 mouseScrollDelta;

    public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
}

public sealed class GUIStyle { }

public sealed class GUISkin
{
    public readonly GUIStyle window = new();
}

public static class GUI
{
    public static Matrix4x4 matrix = Matrix4x4.identity;
    public static readonly GUISkin skin = new();
}

/// <summary>What one OnGUI pass drew in an area: its title, scale, labels, slider values and buttons.</summary>
public sealed class GUIPass
{
    public string? title;
    public float scale;
    public readonly List<string> labels = new();
    public readonly List<float> sliders = new();
    public readonly List<string> buttons = new();
}

/// <summary>
/// Records each OnGUI pass for the game's show command. A slider value or button press typed
/// between passes is handed to the next pass, then cleared.
/// </summary>
public static class GUILayout
{
    public static GUIPass pass = new();
    public static readonly Dictionary<int, float> typedSliders = new();
    public static string? typedClick;

    public static void BeginArea(Rect screenRect, string text, GUIStyle style)
    {
        pass.title = text;
        pass.scale = GUI.matrix.m00;
    }

    public static void EndArea() { }

    public static void Label(string text) => pass.labels.Add(text);

    public static void Space(float pixels) { }

    /// <summary>Sliders are numbered from 1 in the order a pass draws them.</summary>
    public static float HorizontalSlider(float value, float leftValue, float rightValue)
    {
        if (typedSliders.TryGetValue(pass.sliders.Count + 1, out float typed)) value = typed;
        value = Mathf.Clamp(value, leftValue, rightValue);
        pass.sliders.Add(value);
        return value;
    }

    public static bool Button(string text)
    {
        pass.buttons.Add(text);
        return typedClick == text;
    }
}
