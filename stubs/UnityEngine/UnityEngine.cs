// Stand-in for Unity's UnityEngine.dll: only what the patch and the example call. It renders
// nothing; GUI.Label writes one line to standard output instead of drawing.
namespace UnityEngine {
    using System;
    using System.Collections.Generic;

    public class Object {
        /// <summary>
        /// Every constructed object is added here and never removed, so FindObjectsOfTypeAll below
        /// still finds objects that Unity would have unloaded.
        /// </summary>
        internal static readonly List<Object> Created = new List<Object>();

        public Object() {
            Created.Add(this);
        }

        public string name { get; set; }

        public override string ToString() {
            return name;
        }
    }

    public class Font : Object {
        public Font(string name) {
            this.name = name;
        }
    }

    public class GUIStyle {
        public Font font { get; set; }
    }

    public struct Rect {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Resources {
        public static Object[] FindObjectsOfTypeAll(Type type) {
            return Object.Created.FindAll(type.IsInstanceOfType).ToArray();
        }
    }

    public static class GUI {
        public static void Label(Rect position, string text, GUIStyle style) {
            var font = style.font == null ? "" : style.font.name;
            Console.WriteLine("(" + position.x + ", " + position.y + ", " + position.width + ", " + position.height +
                              ") [" + font + "] " + text);
        }
    }
}
