// Stand-in for the engine's immediate-mode GUI, with the console as the screen: a window's title, its labels
// and its buttons are printed when they appear or change, not every frame. GUILayout.Press is the host's
// own: a click on the button with that text, seen by the next frame's OnGUI.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Screen
    {
        public static int width => 800;
        public static int height => 600;
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);
    }

    public static class GUILayout
    {
        static HashSet<string> shown = new HashSet<string>(), drawn = new HashSet<string>();
        static string pressed;

        public static void Press(string text) => pressed = text;

        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text)
        {
            Show("== " + text + " ==");
            func(id);
            return clientRect;
        }

        public static void BeginVertical()
        {
        }

        public static void EndVertical()
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text) => Show(text);

        public static bool Button(string text)
        {
            Show("[" + text + "]");
            if (pressed != text)
                return false;
            pressed = null;
            return true;
        }

        static void Show(string line)
        {
            if (drawn.Add(line) && !shown.Contains(line))
                Console.WriteLine(line);
        }

        internal static void EndFrame()
        {
            (shown, drawn) = (drawn, shown);
            drawn.Clear();
            pressed = null;
        }
    }
}
