// Stand-in for the Unity engine, without rendering: game objects and components, input set by the
// host for each frame, and IMGUI as a text screen that prints one line for each control repainted. As
// in Unity, a Layout pass plans the GUILayout groups and controls, and the event pass after it must
// draw what was planned; an exception in a message is logged and the frame goes on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Calls OnDestroy of the component, or of every component of the game object.</summary>
        public static void Destroy(Object obj)
        {
            var components = obj is GameObject go ? go.Components.ToList() : new List<Component> { (Component)obj };
            foreach (var component in components) component.gameObject.Call(component, "OnDestroy");
        }
    }

    public class GameObject(string name) : Object
    {
        internal readonly List<Component> Components = new();
        public string name { get; } = name;
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T? GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        /// <summary>There is no hierarchy: a game object's children are its own components.</summary>
        public T? GetComponentInChildren<T>() where T : class => GetComponent<T>();

        /// <summary>Calls the method of that name, public or not, on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in Components.ToList()) Call(component, methodName);
        }

        internal void Call(Component component, string methodName)
        {
            try
            {
                component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                    ?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine($"[Exception] {e.InnerException!.GetType().Name}: {e.InnerException.Message}");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T? GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class MonoBehaviour : Component { }

    public class RectTransform : Component { }

    public struct Color(float r, float g, float b, float a)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f, 1f);
        public static Color cyan => new(0f, 1f, 1f, 1f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0f, 0f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public static class Time
    {
        /// <summary>The host runs frames of a fixed length.</summary>
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
    }

    public enum KeyCode
    {
        None, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        /// <summary>The keys the host pressed in this frame.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public enum EventType { Layout, Repaint, KeyDown, MouseUp, Used }

    public class Event
    {
        /// <summary>The host sets the event of this frame's OnGUI.</summary>
        public static Event current { get; set; } = new();
        public EventType type { get; set; } = EventType.Repaint;
        public KeyCode keyCode { get; set; }
        public void Use() => type = EventType.Used;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class GUIStyle { }

    public class GUISkin
    {
        public GUIStyle box { get; } = new();
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>The label of the control the host clicks in this frame; the first control with it takes the click.</summary>
        public static string? ClickedLabel { get; set; }
        /// <summary>The text the host types in this frame; the first text field drawn takes it.</summary>
        public static string? TypedText { get; set; }

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GUILayout.BeginWindow();
            Print($"=== {text} ===");
            func(id);
            return clientRect;
        }

        public static void DragWindow(Rect position) { }
        public static bool Button(Rect position, string text) => Clicked($"[{text}]", text);

        /// <summary>Only the pass of a key or mouse event takes clicks and typing, and only the Repaint pass prints.</summary>
        internal static bool InputPass => Event.current.type is not (EventType.Layout or EventType.Repaint);

        internal static void Print(string line)
        {
            if (Event.current.type == EventType.Repaint) System.Console.WriteLine(line);
        }

        internal static bool Clicked(string line, string label)
        {
            Print(line);
            if (!InputPass || ClickedLabel != label) return false;
            ClickedLabel = null;
            return true;
        }
    }

    public static class GUILayout
    {
        /// <summary>A layout group: its entries are the groups and controls (null) that the Layout pass planned in it.</summary>
        private class Group
        {
            public readonly List<Group?> Entries = new();
            public int Cursor;
        }

        private static Group _window = new();
        private static readonly Stack<Group> _groups = new();

        internal static void BeginWindow()
        {
            if (Event.current.type == EventType.Layout) _window = new Group();
            _window.Cursor = 0;
            _groups.Clear();
            _groups.Push(_window);
        }

        /// <summary>Plans the next entry in the Layout pass, and takes the planned one in the event pass.</summary>
        private static Group? Next(bool group)
        {
            Group current = _groups.Peek();
            if (Event.current.type == EventType.Layout)
            {
                Group? planned = group ? new Group() : null;
                current.Entries.Add(planned);
                return planned;
            }
            if (current.Cursor >= current.Entries.Count)
                throw new ArgumentException($"Getting control {current.Cursor}'s position in a group with only {current.Entries.Count} controls when doing {Event.current.type}");
            Group? next = current.Entries[current.Cursor++];
            if (group && next == null) throw new ArgumentException($"GUILayout: Mismatched LayoutGroup.{Event.current.type}");
            if (next != null) next.Cursor = 0;
            return next;
        }

        private static void Begin() => _groups.Push(Next(true)!);
        private static void End() => _groups.Pop();

        public static void BeginVertical(params GUILayoutOption[] options) => Begin();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin();
        public static void EndVertical() => End();
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin();
        public static void EndHorizontal() => End();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Begin();
            return scrollPosition;
        }

        public static void EndScrollView() => End();
        public static void Space(float pixels) => Next(false);
        public static void FlexibleSpace() => Next(false);
        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption Height(float height) => new();
        public static GUILayoutOption ExpandWidth(bool expand) => new();

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Next(false);
            GUI.Print(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Next(false);
            return GUI.Clicked($"[{text}]", text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            Next(false);
            return GUI.Clicked($"[{(value ? "x" : " ")}] {text}", text) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            Next(false);
            string typed = GUI.InputPass ? GUI.TypedText ?? text : text;
            if (GUI.InputPass) GUI.TypedText = null;
            GUI.Print($"|{typed}|");
            return typed;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Component
    {
        public string text { get; set; } = "";
    }
}
