// Stand-in for Unity's immediate-mode GUI (no screen here): each control drawn in a GUI pass
// becomes a text line the host prints; the host types into named fields and clicks buttons.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        private static readonly List<string> s_lines = new List<string>();
        private static readonly Dictionary<string, string> s_typed = new Dictionary<string, string>();
        private static readonly HashSet<string> s_clicks = new HashSet<string>();
        private static StringBuilder s_row;
        private static string s_nextName;

        // Host side: starts a GUI pass, and gives what the last pass drew.
        public static void BeginPass() { s_lines.Clear(); s_row = null; }
        public static void EndPass() { s_typed.Clear(); s_clicks.Clear(); }
        public static string Drawn { get { return string.Join("\n", s_lines); } }
        // Host side: text typed into the field of that control name, and a click on a button.
        public static void Type(string control, string text) { s_typed[control] = text; }
        public static void Click(string button) { s_clicks.Add(button); }

        internal static void Emit(string text)
        {
            if (s_row != null) s_row.Append(s_row.Length > 0 ? "  " : "").Append(text);
            else s_lines.Add(text);
        }

        internal static void BeginRow() { s_row = new StringBuilder(); }

        internal static void EndRow()
        {
            if (s_row != null) s_lines.Add(s_row.ToString());
            s_row = null;
        }

        public static void SetNextControlName(string name) { s_nextName = name; }

        public static void Label(Rect position, string text) { Emit(text); }

        internal static string Field(string text)
        {
            string name = s_nextName;
            s_nextName = null;
            string typed;
            if (name != null && s_typed.TryGetValue(name, out typed))
            {
                s_typed.Remove(name);
                text = typed;
            }
            Emit("[" + (name ?? "field") + ": " + text + "]");
            return text;
        }

        internal static bool Pressed(string text)
        {
            Emit("<" + text + ">");
            return s_clicks.Remove(text);
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.BeginRow(); }
        public static void EndHorizontal() { GUI.EndRow(); }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Emit(text); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.Field(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Pressed(text); }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
    }
}
