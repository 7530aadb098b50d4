/*
 * Draws a texture in IMGUI by setting it as a GUIStyle background and drawing that style, but only
 * during Repaint events.
 */
using UnityEngine;

namespace HighBaller.Helpers
{
    internal static class ImguiCompat
    {
        private static GUIStyle? _style;

        internal static void DrawTexture(Rect position, Texture2D image)
        {
            if (image == null || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            _style ??= new GUIStyle();
            _style.normal.background = image;
            // The background color is set to white for the draw and then restored, so the image is
            // not tinted and later controls keep their color.
            var previousColor = GUI.backgroundColor;
            GUI.backgroundColor = Color.white;
            _style.Draw(position, false, false, false, false);
            GUI.backgroundColor = previousColor;
        }
    }
}
