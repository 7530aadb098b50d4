/*
 * Draws draggable IMGUI panels, each backed by a PanelState; this renderer handles one sales panel
 * and one contact panel. On every DrawPanel call it handles drag input and clamps the panel to the
 * screen. It then draws the background, the scrollable content parsed from the panel's markup
 * lines, and the header, with the close and scale buttons drawn last on top. The styles are
 * created from GUI.skin, which Unity allows only during OnGUI, so the renderer must be constructed
 * there. The GUI scale is static and applies to every instance.
 */
using HighBaller.Helpers;
using UnityEngine;

namespace HighBaller.UI;

internal class PanelRenderer
{
    // Cache for panel styles
    private static GUIStyle _salesPanelStyle;
    /// <summary>
    /// Static styles are replaced whenever a new renderer is constructed, since InitializeStyles
    /// assigns them again.
    /// </summary>
    private static GUIStyle _salesHeaderStyle;
    /// <summary>
    /// A 1x1 texture per instance, created on first draw and stretched over the whole panel.
    /// </summary>
    private Texture2D _cachedPanelBackground;

    private readonly PanelState _contactPanel;
    private GUIStyle _infoLabelStyle;
    private GUIStyle _infoValueHighlightStyle;
    private GUIStyle _infoValueStyle;
    private readonly PanelState _salesPanel;
    private GUIStyle _sectionHeaderStyle;

    // GUI scale steps, from 0 (the initial styles) up to MaxGuiScale.
    private const int MaxGuiScale = 10;
    /// <summary>
    /// This is static, so the scale is shared by all panels. The styles start at base sizes until
    /// the first +/- press; one press of + gives scale 1, an info font of 15.
    /// </summary>
    private static int _guiScale = 0;

    /// <summary>
    /// The two panel references are kept only so that the close button can tell which selection to
    /// clear.
    /// </summary>
    internal PanelRenderer(PanelState salesPanel, PanelState contactPanel)
    {
        _salesPanel = salesPanel;
        _contactPanel = contactPanel;
        InitializeStyles();
    }

    private void InitializeStyles()
    {
        // Initialize panel styles once
        _salesPanelStyle = new GUIStyle(GUI.skin.box)
        {
            normal =
            {
                background = Texture2D.whiteTexture,
                textColor = Color.white
            },
            padding = new RectOffset(10, 10, 10, 10)
        };

        _salesHeaderStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white },
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(10, 0, 0, 0)
        };

        _sectionHeaderStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.9f, 0.9f, 1f) },
            padding = new RectOffset(0, 0, 10, 5)
        };

        _infoLabelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.8f, 0.8f, 0.8f) },
            padding = new RectOffset(10, 0, 2, 2)
        };

        _infoValueStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            normal = { textColor = new Color(1f, 0.95f, 0.8f) },
            padding = new RectOffset(10, 0, 2, 8)
        };

        _infoValueHighlightStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.3f, 1f, 0.4f) },
            padding = new RectOffset(10, 0, 2, 8)
        };
    }

    private static void HandlePanelDragging(PanelState panel, Rect dragRect, Event currentEvent)
    {
        // Pure drag handler - draws nothing itself.
        switch (currentEvent.type)
        {
            // Starts a drag only when the press is inside the header area and stores the cursor's
            // offset from the panel corner. For example, a panel at (20,20) clicked at (50,30)
            // stores the offset (30,10).
            case EventType.MouseDown when dragRect.Contains(currentEvent.mousePosition):
                panel.IsDragging = true;
                panel.DragOffset = currentEvent.mousePosition - panel.Position;
                // Consuming the press keeps other controls under the header from also reacting to
                // it.
                currentEvent.Use();
                break;
            // A release anywhere ends the drag, even outside dragRect.
            case EventType.MouseUp:
                panel.IsDragging = false;
                break;
        }

        if (panel.IsDragging && currentEvent.type == EventType.MouseDrag)
        {
            // Keeps the grab point under the cursor: with an offset of (30,10), a drag to
            // (150,100) moves the panel to (120,90).
            panel.Position = currentEvent.mousePosition - panel.DragOffset;
            currentEvent.Use(); // Marks the event as consumed
        }
    }

    internal void DrawPanel(PanelState panel, float width, float height)
    {
        if (!panel.IsVisible) return;

        // Draggable header area, leaving out the control buttons on the right.
        var dragRect = new Rect(panel.Position.x, panel.Position.y, width - 90, 40);
        HandlePanelDragging(panel, dragRect, Event.current);

        // Adjust panel position to stay within screen bounds
        panel.Position.x = Mathf.Clamp(panel.Position.x, 0, Screen.width - width);
        // Clamping after the drag keeps the whole panel on screen, including after a window
        // resize.
        panel.Position.y = Mathf.Clamp(panel.Position.y, 0, Screen.height - height);

        GUI.backgroundColor = Color.black;
        // Draw order matters: the header is drawn over the content and the buttons over the
        // header, so the buttons stay clickable.
        DrawPanelBackground(panel, width, height);
        DrawPanelContent(panel, width, height);
        DrawPanelHeader(panel, width);
        DrawPanelButtons(panel, width);
        // Restores the default so the black tint doesn't carry over to later GUI calls.
        GUI.backgroundColor = Color.white;
    }

    private void DrawPanelBackground(PanelState panel, float width, float height)
    {
        // Get or create background texture (cached)
        if (_cachedPanelBackground == null)
        {
            _cachedPanelBackground = new Texture2D(1, 1);
            // Dark blue-grey at 95% opacity.
            _cachedPanelBackground.SetPixel(0, 0, new Color(0.15f, 0.15f, 0.2f, 0.95f));
            _cachedPanelBackground.Apply();
        }

        ImguiCompat.DrawTexture(new Rect(panel.Position.x, panel.Position.y, width, height),
            _cachedPanelBackground);
    }

    private void DrawPanelContent(PanelState panel, float width, float height)
    {
        // Draw scrollable content below the header
        var lines = panel.Content.Split('\n');
        // Content starts 40 px down, directly below the header strip.
        var contentY = panel.Position.y + 40;
        var contentWidth = width - 20;

        // Begin scroll view with the scroll position maintained between frames
        panel.ScrollPosition = GUI.BeginScrollView(
            new Rect(panel.Position.x, contentY, width, height - 40),
            panel.ScrollPosition,
            new Rect(0, 0, contentWidth, lines.Length * 25)
        );

        var lineY = 0f;

        // Draw content with special formatting for different types of lines
        foreach (var line in lines)
            lineY = DrawContentLine(line, contentWidth, lineY);

        // End scroll view
        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws one markup line and returns the y where the next line starts; checks run in order,
    /// with section first, then label, then bare value, then plain text.
    /// </summary>
    private float DrawContentLine(string line, float contentWidth, float lineY)
    {
        // Check if it's a section header
        if (line.StartsWith("<section>"))
        {
            var sectionTitle = line.Replace("<section>", "").Replace("</section>", "");
            GUI.Label(new Rect(10, lineY, contentWidth, 25), sectionTitle, _sectionHeaderStyle);
            return lineY + 30;
        }

        // Check if it's a key-value pair
        if (line.Contains("<label>"))
        {
            var label = ExtractTaggedText(line, "<label>", "</label>");
            // A <value-good> tag switches to the green highlight style and is extracted instead of
            // <value>.
            var highlight = line.Contains("<value-good>");
            var value = ExtractTaggedText(line, highlight ? "<value-good>" : "<value>",
                highlight ? "</value-good>" : "</value>");

            // A line with an empty label draws nothing and takes no vertical space.
            if (string.IsNullOrEmpty(label)) return lineY;

            // Draw label
            GUI.Label(new Rect(10, lineY, 140, 20), label, _infoLabelStyle);

            // Draw value
            if (!string.IsNullOrEmpty(value))
                GUI.Label(new Rect(160, lineY, contentWidth - 160, 20), value,
                    highlight ? _infoValueHighlightStyle : _infoValueStyle);

            return lineY + 25;
        }

        // Check if it's an indented value (like product listings)
        if (line.StartsWith("<value>"))
        {
            var indentedValue = line.Replace("<value>", "").Replace("</value>", "");
            GUI.Label(new Rect(20, lineY, contentWidth - 20, 20), indentedValue, _infoValueStyle);
            return lineY + 25;
        }

        // Blank lines take no space, for example the trailing empty entry that Split produces when
        // the content ends with "\n".
        if (string.IsNullOrWhiteSpace(line)) return lineY;
        // Regular line
        GUI.Label(new Rect(10, lineY, contentWidth, 20), line, _infoValueStyle);
        return lineY + 25;
    }

    private static string ExtractTaggedText(string line, string openTag, string closeTag)
    {
        // The close tag is searched from the start of the line, not after the open tag. In
        // "<label>Name:</label> <value>Bob</value>", the content starts at 7 and the close tag is
        // found at 12, giving "Name:". If the close tag comes before the open tag, the result is
        // "".
        var start = line.IndexOf(openTag, System.StringComparison.Ordinal);
        if (start < 0) return "";
        var contentStart = start + openTag.Length;
        var end = line.IndexOf(closeTag, System.StringComparison.Ordinal);
        return end >= contentStart ? line.Substring(contentStart, end - contentStart) : "";
    }

    private static void DrawPanelHeader(PanelState panel, float width)
    {
        // Both panels use the sales header style; the label is drawn over the box in the same 40
        // px strip.
        GUI.Box(new Rect(panel.Position.x, panel.Position.y, width, 40), "", _salesPanelStyle);
        GUI.Label(new Rect(panel.Position.x, panel.Position.y, width, 40), panel.Title + " (Drag to Move)",
            _salesHeaderStyle);
    }

    private void DrawPanelButtons(PanelState panel, float width)
    {
        // Closing hides the panel, resets it to (20,20), and clears the matching selection in
        // UIHandler.
        if (GUI.Button(new Rect(panel.Position.x + width - 30, panel.Position.y + 5, 25, 25), "X"))
        {
            panel.IsVisible = false;
            panel.Position = new Vector2(20, 20);
            if (panel == _salesPanel)
                UIHandler.SelectedProduct = null;
            else if (panel == _contactPanel)
                UIHandler.SelectedCustomer = null;
        }

        if (GUI.Button(new Rect(panel.Position.x + width - 60, panel.Position.y + 5, 25, 25), "+"))
            ChangeGuiScale(1);
        if (GUI.Button(new Rect(panel.Position.x + width - 90, panel.Position.y + 5, 25, 25), "-"))
            ChangeGuiScale(-1);
    }

    // Changes the global GUI scale and reapplies it to the cached styles.
    private void ChangeGuiScale(int delta)
    {
        // Clamped to 0 to 10; for example, + pressed at 10 stays 10 but still reapplies the
        // styles.
        _guiScale = Mathf.Clamp(_guiScale + delta, 0, MaxGuiScale);
        ApplyGuiScale();
    }

    private void ApplyGuiScale()
    {
        // Each step adds 1 to every font size and widens the padding. At scale 3, section headers
        // are 19, labels and values are 17, and the value left padding is 34. At scale 0 the
        // values equal the initial styles.
        _sectionHeaderStyle.fontSize = 16 + _guiScale;
        _sectionHeaderStyle.padding = new RectOffset(0, 0, 10 + _guiScale * 4, 5 + _guiScale * 2);
        _infoLabelStyle.fontSize = 14 + _guiScale;
        _infoLabelStyle.padding = new RectOffset(10, 0, 2 + _guiScale * 4, 2 + _guiScale * 4);
        _infoValueStyle.fontSize = 14 + _guiScale;
        _infoValueStyle.padding = new RectOffset(10 + _guiScale * 8, 0, 2 + _guiScale * 2,
            8 + _guiScale * 4);
        _infoValueHighlightStyle.fontSize = 14 + _guiScale;
        _infoValueHighlightStyle.padding = new RectOffset(10 + _guiScale * 8, 0, 2 + _guiScale * 2,
            8 + _guiScale * 4);
    }
}
