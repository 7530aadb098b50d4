/*
 * Draws movable IMGUI panels whose PanelState content is a list of tagged text lines. On each
 * OnGUI call, DrawPanel handles dragging, keeps the panel on screen, and then draws background,
 * scrollable content, header and buttons in that order, so header and buttons sit on top.
 * DrawContentLine turns each tagged line into a label at its own height and returns the next y.
 * The X button hides a panel and clears the matching selection on UIHandler. The + and - buttons
 * change a static GUI scale, which resets font sizes and padding on this renderer's content
 * styles.
 */
using HighBaller.Helpers;
using UnityEngine;

namespace HighBaller.UI;

internal class PanelRenderer
{
    internal PanelRenderer(PanelState salesPanel, PanelState contactPanel)
    {
        _salesPanel = salesPanel;
        _contactPanel = contactPanel;
        InitializeStyles();
    }

    private void InitializeStyles()
    {
        _salesPanelStyle = new GUIStyle(GUI.skin.box)
        {
            normal =
            {
                background = Texture2D.whiteTexture,
                textColor = Color.white
            },
            padding = new RectOffset(
                10,
                10,
                10,
                10
            )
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

    /// <summary>
    /// Example: a panel at (20,20) clicked at (50,30) stores an offset of (30,10); dragging to
    /// (100,100) moves it to (70,90). Using the event stops other controls from also reacting to
    /// it. MouseUp anywhere ends the drag.
    /// </summary>
    private static void HandlePanelDragging(PanelState panel, Rect dragRect, Event currentEvent)
    {
        switch (currentEvent.type)
        {
            case EventType.MouseDown:
                if (dragRect.Contains(currentEvent.mousePosition))
                {
                    panel.IsDragging = true;
                    panel.DragOffset = currentEvent.mousePosition - panel.Position;
                    currentEvent.Use();
                }

                break;
            case EventType.MouseUp:
                panel.IsDragging = false;
                break;
        }

        if (!panel.IsDragging || currentEvent.type != EventType.MouseDrag) return;
        panel.Position = currentEvent.mousePosition - panel.DragOffset;
        currentEvent.Use();
    }

    internal void DrawPanel(PanelState panel, float width, float height)
    {
        if (!panel.IsVisible) return;

        // The drag strip is the 40-pixel header minus its right 90 pixels, where the three
        // 25-pixel buttons sit, so pressing a button never starts a drag.
        var dragRect = new Rect(panel.Position.x, panel.Position.y, width - 90, 40);
        HandlePanelDragging(panel, dragRect, Event.current);

        // Keeps the whole panel on screen; with a width of 400 on a 1920-pixel screen, x stays
        // between 0 and 1520.
        panel.Position.x = Mathf.Clamp(panel.Position.x, 0, Screen.width - width);
        panel.Position.y = Mathf.Clamp(panel.Position.y, 0, Screen.height - height);

        // Reset to the default at the end, so it tints only this panel.
        GUI.backgroundColor = Color.black;

        // IMGUI draws later calls on top, so this order puts header and buttons above the scrolled
        // content.
        DrawPanelBackground(panel, width, height);

        DrawPanelContent(panel, width, height);

        DrawPanelHeader(panel, width);

        DrawPanelButtons(panel, width);

        GUI.backgroundColor = Color.white;
    }

    private void DrawPanelBackground(PanelState panel, float width, float height)
    {
        // The one-pixel texture is built on first use and reused every frame after that.
        if (_cachedPanelBackground == null)
        {
            _cachedPanelBackground = new Texture2D(1, 1);
            _cachedPanelBackground.SetPixel(0, 0, new Color(0.15f, 0.15f, 0.2f, 0.95f));
            _cachedPanelBackground.Apply();
        }

        ImguiCompat.DrawTexture(new Rect(panel.Position.x, panel.Position.y, width, height), _cachedPanelBackground);
    }

    private void DrawPanelContent(PanelState panel, float width, float height)
    {
        string[] lines = panel.Content.Split('\n');
        float startY = panel.Position.y + 40;
        float contentWidth = width - 20;

        // The view starts below the 40-pixel header, and content coordinates are relative to it,
        // which is why DrawContentLine uses fixed x values and not the panel's position. The inner
        // height allows 25 pixels per line, the step that most lines take.
        panel.ScrollPosition = GUI.BeginScrollView(
            new Rect(panel.Position.x, startY, width, height - 40),
            panel.ScrollPosition,
            new Rect(0, 0, contentWidth, lines.Length * 25)
        );

        float currentY = 0;
        foreach (var line in lines)
        {
            currentY = DrawContentLine(line, contentWidth, currentY);
        }

        GUI.EndScrollView();
    }

    /// <summary>
    /// Checks run in order: a line starting with a section tag advances 30, any line containing a
    /// label tag advances 25, a line starting with a value tag is indented to x 20, a blank line
    /// advances 0, and any other text is drawn as a plain value.
    /// </summary>
    private float DrawContentLine(string line, float contentWidth, float lineY)
    {
        if (line.StartsWith("<section>"))
        {
            string sectionTitle = line.Replace("<section>", "").Replace("</section>", "");
            GUI.Label(new Rect(10, lineY, contentWidth, 25), sectionTitle, _sectionHeaderStyle);
            return lineY + 30;
        }

        if (line.Contains("<label>"))
        {
            string label = ExtractTaggedText(line, "<label>", "</label>");
            // Example: "<label>Price:</label> <value-good>$5</value-good>" draws $5 in the green
            // highlight style.
            bool isGoodValue = line.Contains("<value-good>");
            string val = ExtractTaggedText(line, isGoodValue ? "<value-good>" : "<value>", isGoodValue ? "</value-good>" : "</value>");

            // A label line with an empty label draws nothing and takes no height.
            if (string.IsNullOrEmpty(label))
                return lineY;

            GUI.Label(new Rect(10, lineY, 140, 20), label, _infoLabelStyle);

            if (!string.IsNullOrEmpty(val))
                GUI.Label(new Rect(160, lineY, contentWidth - 160, 20), val, isGoodValue ? _infoValueHighlightStyle : _infoValueStyle);

            return lineY + 25;
        }

        if (line.StartsWith("<value>"))
        {
            string valueContent = line.Replace("<value>", "").Replace("</value>", "");
            GUI.Label(new Rect(20, lineY, contentWidth - 20, 20), valueContent, _infoValueStyle);
            return lineY + 25;
        }

        if (string.IsNullOrWhiteSpace(line))
        {
            return lineY;
        }

        GUI.Label(new Rect(10, lineY, contentWidth, 20), line, _infoValueStyle);
        return lineY + 25;
    }

    /// <summary>
    /// Returns the text between the first open tag and the first close tag, for example "$10.00"
    /// from "&lt;label&gt;Max Spend:&lt;/label&gt; &lt;value&gt;$10.00&lt;/value&gt;" with the
    /// value tags; it returns an empty string when the open tag is missing or the close tag comes
    /// before the content.
    /// </summary>
    private static string ExtractTaggedText(string line, string openTag, string closeTag)
    {
        int openIndex = line.IndexOf(openTag, StringComparison.Ordinal);
        if (openIndex < 0) return "";
        int contentStart = openIndex + openTag.Length;
        int closeIndex = line.IndexOf(closeTag, StringComparison.Ordinal);
        return closeIndex >= contentStart ? line.Substring(contentStart, closeIndex - contentStart) : "";
    }

    private static void DrawPanelHeader(PanelState panel, float width)
    {
        // The header box uses the white texture, tinted by the GUI.backgroundColor that DrawPanel
        // sets to black.
        GUI.Box(new Rect(panel.Position.x, panel.Position.y, width, 40), "", _salesPanelStyle);
        GUI.Label(new Rect(panel.Position.x, panel.Position.y, width, 40),
            panel.Title + " (Drag to Move)", _salesHeaderStyle);
    }

    /// <summary>
    /// The highest GUI scale. _guiScale is static, so the scale is shared by all panels.
    /// </summary>
    private const int MaxGuiScale = 10;
    private static int _guiScale = 0;
    private static GUIStyle? _salesPanelStyle;
    private static GUIStyle? _salesHeaderStyle;
    private GUIStyle? _sectionHeaderStyle;
    private GUIStyle? _infoLabelStyle;
    private GUIStyle? _infoValueStyle;
    private GUIStyle? _infoValueHighlightStyle;

    private void DrawPanelButtons(PanelState panel, float width)
    {
        // Close Button
        if (GUI.Button(new Rect(panel.Position.x + width - 30, panel.Position.y + 5, 25, 25), "X"))
        {
            // The position goes back to (20,20), the PanelState default, so a reopened panel
            // appears at the top left.
            panel.IsVisible = false;
            panel.Position = new Vector2(20, 20);

            // The panel is compared by reference with the two panels given to the constructor; any
            // other panel is only hidden.
            switch (panel)
            {
                case { } p when p == _salesPanel:
                    UIHandler.SelectedProduct = null;
                    break;
                case { } p when p == _contactPanel:
                    UIHandler.SelectedCustomer = null;
                    break;
            }
        }

        // + Button
        if (GUI.Button(new Rect(panel.Position.x + width - 60, panel.Position.y + 5, 25, 25), "+"))
        {
            // Each press raises the scale by one, up to 10.
            ChangeGuiScale(1);
        }

        // - Button
        if (GUI.Button(new Rect(panel.Position.x + width - 90, panel.Position.y + 5, 25, 25), "-"))
        {
            ChangeGuiScale(-1);
        }
    }

    private void ChangeGuiScale(int delta)
    {
        // Scale stays within 0 to 10. The initial styles equal these formulas at scale 0, so the
        // first "+" press takes the section font from 16 to 17.
        _guiScale = Mathf.Clamp(_guiScale + delta, 0, MaxGuiScale);
        ApplyGuiScale();
    }

    private void ApplyGuiScale()
    {
        // Example at scale 3: section font 19 with top and bottom padding 22 and 11, value font 17
        // indented 34.
        _sectionHeaderStyle!.fontSize = 16 + _guiScale;
        _sectionHeaderStyle.padding = new RectOffset(0, 0, 10 + _guiScale * 4, 5 + _guiScale * 2);

        _infoLabelStyle!.fontSize = 14 + _guiScale;
        _infoLabelStyle.padding = new RectOffset(10, 0, 2 + _guiScale * 4, 2 + _guiScale * 4);

        _infoValueStyle!.fontSize = 14 + _guiScale;
        _infoValueStyle.padding = new RectOffset(10 + _guiScale * 8, 0, 2 + _guiScale * 2, 8 + _guiScale * 4);

        _infoValueHighlightStyle!.fontSize = 14 + _guiScale;
        _infoValueHighlightStyle.padding = new RectOffset(10 + _guiScale * 8, 0, 2 + _guiScale * 2, 8 + _guiScale * 4);
    }

    private Texture2D? _cachedPanelBackground;
    private readonly PanelState _contactPanel;
    private readonly PanelState _salesPanel;
}
