/*
 * Draws a texture in IMGUI by setting it as the background of a reusable GUIStyle and drawing that
 * style, only during Repaint events. GUI.backgroundColor is set to white for the draw so the image
 * is not tinted, then restored.
 */
using UnityEngine;

namespace HighBaller.Helpers
{
    internal static class ImguiCompat
    {
        /// <summary>
        /// Created lazily on the first draw and shared by every call; only its background changes
        /// between calls.
        /// </summary>
        private static GUIStyle _style;

        internal static void DrawTexture(Rect position, Texture2D image)
        {
            if (image == null)
            {
                return;
            }

            var current = Event.current;
            if (current == null || current.type != EventType.Repaint)
            {
                return;
            }

            if (_style == null)
            {
                _style = new GUIStyle();
            }

            _style.normal.background = image;

            var previous = GUI.backgroundColor;
            GUI.backgroundColor = Color.white;
            _style.Draw(position, false, false, false, false);
            GUI.backgroundColor = previous;
        }
    }
}
