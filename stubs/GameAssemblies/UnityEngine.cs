// Stand-in for UnityEngine (the engine): GameObjects and components kept in memory, MonoBehaviour
// messages called by reflection (Awake on AddComponent, Update by Engine.Step, OnDestroy on
// Destroy), and the input, time, screen and clipboard the plugin reads. Engine is this stand-in's
// own frame step, driven by the start and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        /// <summary>
        /// Destruction here is immediate, with children and components going first. Unity's Destroy
        /// waits until the end of the current frame. So code that reads an object right after
        /// destroying it finds it already gone here, but not in Unity.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            GameObject go = o as GameObject;
            if (go != null)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                go.transform.destroyed = true;
            }
            else if (o is Component component && !(o is Transform))
            {
                component.gameObject.components.Remove(component);
                if (o is MonoBehaviour behaviour)
                {
                    Engine.Behaviours.Remove(behaviour);
                    Engine.Send(behaviour, "OnDestroy");
                }
            }
            o.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes. Unlike Unity, no OnEnable or OnDisable message is sent.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
                // Awake is sent even when the object is inactive, and Start is never sent. Unity
                // delays Awake until the object is active and calls Start before the first Update.
                Engine.Send(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class { return GetComponents<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() where T : class { return new Component[] { transform }.Concat(components).OfType<T>().ToArray(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public new string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() where T : class { return gameObject.GetComponents<T>(); }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() != null) return t.GetComponent<T>();
            return null;
        }

        // Depth first, in hierarchy order.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.GetComponents<T>());
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        /// <summary>
        /// worldPositionStays is ignored, since this stub keeps no positions.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Screen
    {
        /// <summary>
        /// This is fixed at 1920, while Unity gives the current screen width.
        /// </summary>
        public static int width { get { return 1920; } }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// This grows only by the delta given to Engine.Step, not with wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is kept in memory only, while Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    // Answers the keys and mouse buttons pressed in the current frame.
    public static class Input
    {
        private static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        private static readonly HashSet<int> buttons = new HashSet<int>();
        public static bool GetKeyDown(KeyCode key) { return keys.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return buttons.Contains(button); }

        // Stand-in only: what the player presses for the next frame.
        public static void Press(KeyCode key) { keys.Add(key); }
        public static void PressMouse(int button) { buttons.Add(button); }
        internal static void Release() { keys.Clear(); buttons.Clear(); }
    }

    // Stand-in only: Unity's player loop, one frame per Step.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        // Advances time, runs the event phase (pointer events), then Update on every active,
        // enabled behaviour, then lets go of this frame's input.
        public static void Step(float deltaSeconds, Action events = null)
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += deltaSeconds;
            if (events != null) events();
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, "Update");
            Input.Release();
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException e) { System.Console.WriteLine("[Error: Unity] " + behaviour.GetType().Name + "." + message + ": " + e.InnerException); }
                return;
            }
        }
    }
}
