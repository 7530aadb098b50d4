/*
 * Holds one panel's visibility, drag, position, scroll and tagged content, which PanelRenderer
 * reads and changes every frame; a new panel starts hidden at (20, 20).
 */
using UnityEngine;

namespace HighBaller.UI;

internal class PanelState
{
    public bool IsVisible;
    public bool IsDragging;
    public Vector2 Position;
    public Vector2 DragOffset;
    public Vector2 ScrollPosition;
    public string Content;
    public readonly string Title;

    public PanelState(string title)
    {
        Title = title;
        Content = "";
        DragOffset = Vector2.zero;
        Position = new Vector2(20, 20);
        ScrollPosition = Vector2.zero;
    }
}
