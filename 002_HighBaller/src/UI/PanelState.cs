/*
 * Mutable per-panel state, read and updated by PanelRenderer each frame: title, markup content,
 * visibility, position, drag offset and scroll.
 */
using UnityEngine;

namespace HighBaller.UI;

internal class PanelState(string title)
{
    public string Content = "";
    public Vector2 DragOffset = Vector2.zero;
    public bool IsDragging;
    public bool IsVisible;
    public Vector2 Position = new(20, 20);
    public Vector2 ScrollPosition = Vector2.zero;
    public readonly string Title = title;
}
