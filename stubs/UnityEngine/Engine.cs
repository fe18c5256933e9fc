// Stand-in for the Unity engine: time, input, the frame loop the host drives, the immediate-mode GUI and the log.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // Host-only: the player loop. One call is one frame of the given length.
    public static class EngineLoop
    {
        public static void RunFrame(float seconds, params KeyCode[] pressed)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.s_time += seconds;
            Time.s_unscaledTime += seconds;
            Input.s_down = new HashSet<KeyCode>(pressed);
            foreach (var b in Behaviours()) b.Call("Update");
            Coroutine.StepAll();
            GUI.Drawn.Clear();
            foreach (var b in Behaviours()) b.Call("OnGUI");
            Input.s_down.Clear();
            Object.EndOfFrame();
        }

        static List<MonoBehaviour> Behaviours() =>
            Object.s_live.OfType<MonoBehaviour>().Where(b => !b.m_destroyed && b.enabled && b.gameObject.activeInHierarchy).ToList();
    }

    public static class Time
    {
        internal static double s_time, s_unscaledTime;
        /// <summary>
        /// Here Time.time advances exactly with unscaled time because there is no time scale; Unity
        /// scales it by Time.timeScale.
        /// </summary>
        public static float time => (float)s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    }

    public static class Debug
    {
        /// <summary>
        /// Writes straight to the console here; Unity sends the message to its log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
    }

    // What OnGUI drew this frame, for the host to show.
    public static class GUI
    {
        public static readonly List<(Rect rect, string text)> Drawn = new List<(Rect, string)>();
        public static GUISkin skin { get; } = new GUISkin();
        public static void Box(Rect position, GUIContent content) => Drawn.Add((position, content.text));
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text));
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; richText = other.richText; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
        public string text { get; set; } = "";
    }
}
