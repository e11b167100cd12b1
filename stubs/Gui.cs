// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine), not the engine: nothing
// goes to a screen. Each window and control drawn in OnGUI adds a numbered line to the
// frame's listing, and the host's input for a frame (a click, typed text, a slider moved,
// the mouse position) is answered by the control it names, once.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Host
    {
        static List<string> screen = new List<string>();
        static string clickText, typedText;
        static int clickNumber, typeNumber, slideNumber;
        static float slideValue;

        // The last frame's listing, one numbered line a window or control.
        public static IReadOnlyList<string> Screen => screen;
        public static Vector2 Mouse;

        // The first button or toggle with this text (spaces around it aside) is clicked.
        public static void Click(string text) => clickText = text;
        public static void Click(int number) => clickNumber = number;
        public static void Type(int number, string text) { typeNumber = number; typedText = text; }
        public static void Slide(int number, float value) { slideNumber = number; slideValue = value; }

        static void RunGui(List<MonoBehaviour> behaviours)
        {
            screen = new List<string>();
            foreach (var b in behaviours)
                if (b.started && !b.destroyed) Send(b, "OnGUI");
            clickText = null;
            clickNumber = typeNumber = slideNumber = 0;
        }

        internal static int Show(string line)
        {
            screen.Add(null);
            Rename(screen.Count, line);
            return screen.Count;
        }

        internal static void Rename(int number, string line) => screen[number - 1] = $"{number,3} {line}";

        internal static bool Clicked(int number, string text)
        {
            if (number != clickNumber && (clickText == null || text.Trim() != clickText)) return false;
            clickText = null;
            clickNumber = 0;
            return true;
        }

        internal static string Typed(int number, string text)
        {
            if (number != typeNumber) return text;
            typeNumber = 0;
            return typedText;
        }

        internal static float Slid(int number, float value)
        {
            if (number != slideNumber) return value;
            slideNumber = 0;
            return slideValue;
        }
    }

    public sealed class GUILayoutOption { }

    // A style named by a string, as "Button"; the stand-in draws no style.
    public sealed class GUIStyle
    {
        public static implicit operator GUIStyle(string name) => new GUIStyle();
    }

    public sealed class Event
    {
        public static Event current { get; } = new Event();
        public Vector2 mousePosition => Host.Mouse;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text,
            params GUILayoutOption[] options)
        {
            // As the engine's layout does, the rect grows to fit what the window drew: one line
            // of 20 px for each line of the listing, its title included.
            int first = Host.Show("");
            func(id);
            var r = screenRect;
            r.height = System.Math.Max(r.height, 20 * (Host.Screen.Count - first + 1));
            Host.Rename(first, $"window {text} at {r.x}, {r.y}, {r.width} x {r.height}");
            return r;
        }

        public static void Label(string text, params GUILayoutOption[] options) => Host.Show("label " + text);

        public static bool Button(string text, params GUILayoutOption[] options) =>
            Host.Clicked(Host.Show("button " + text), text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            Host.Clicked(Host.Show("toggle [" + (value ? "x" : " ") + "] " + text.Trim()), text) ? !value : value;

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            Toggle(value, text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue,
            params GUILayoutOption[] options) =>
            Host.Slid(Host.Show("slider " + value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)), value);

        public static string TextField(string text, params GUILayoutOption[] options) =>
            Host.Typed(Host.Show("text field \"" + text + "\""), text);

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void Space(float pixels) { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
    }
}
