/*
 * Draws the IMGUI overlays on the in-game phone: a sales panel beside the product manager app, a
 * contact panel beside the contacts app, and a counter offer label over the messages app's
 * counteroffer interface. Panel content is built when a selection changes and drawn by
 * PanelRenderer on every OnGUI call. The sales panel is also rebuilt after the selected product's
 * price has stayed the same for PriceRefreshDelay seconds, checked once per repaint.
 */
using ScheduleOne.DevUtilities;
using ScheduleOne.Economy;
using ScheduleOne.GameTime;
using ScheduleOne.Product;
using ScheduleOne.UI.Phone;
using ScheduleOne.UI.Phone.ContactsApp;
using ScheduleOne.UI.Phone.Messages;
using ScheduleOne.UI.Phone.ProductManagerApp;

using UnityEngine;

using Object = UnityEngine.Object;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace HighBaller.UI;

public class UIHandler
{
    /// <summary>
    /// Set by the SelectProduct patch; the sales panel is drawn only while this app exists and is
    /// open.
    /// </summary>
    internal static ProductManagerApp ProductManagerApp;

    private readonly PanelState _contactPanel;
    private GUIStyle _displayTextStyle;
    private readonly PanelRenderer _panelRenderer;
    private readonly SalesInfoFormatter _salesInfoFormatter;
    private readonly PanelState _salesPanel;

    private const float PriceRefreshDelay = 0.4f;
    /// <summary>
    /// -1 marks "no price seen" and, for _priceChangedAt, "no change waiting to be applied".
    /// </summary>
    private float _lastSeenPrice = -1f;
    private float _priceChangedAt = -1f;

    public UIHandler()
    {
        InitializeStyles();
        _salesPanel = new PanelState("Sales Information");
        _contactPanel = new PanelState("Contact Information");
        // The formatter and renderer get the same PanelState objects, so text the formatter's
        // callback writes shows on the next draw.
        _salesInfoFormatter = new SalesInfoFormatter(_salesPanel);
        _panelRenderer = new PanelRenderer(_salesPanel, _contactPanel);
    }
    public static ProductEntry SelectedProduct { get; set; }
    public static Customer SelectedCustomer { get; set; }

    private void InitializeStyles()
    {
        _displayTextStyle = new GUIStyle("label")
        {
            fontSize = 18,
            normal =
            {
                background = Texture2D.whiteTexture
            },
            alignment = TextAnchor.MiddleCenter
        };
    }

    private static string _counterOfferDisplayText = "";

    public static void UpdateCounterOfferDisplayText(string text, string reasonText)
    {
        // Text and reason are drawn as two lines in the one label.
        _counterOfferDisplayText = text + "\n" + reasonText;
    }

    /// <summary>
    /// Debounce trace: the price goes from 10 to 12 at time 5.0, so one repaint records 12 and 5.0
    /// and returns. Repaints before 5.4 return, and the first repaint at 5.4 or later rebuilds
    /// once. Another change in between restarts the wait.
    /// </summary>
    private void RefreshSalesPanelOnPriceChange()
    {
        var entry = SelectedProduct;
        if (entry == null || entry.Definition == null)
        {
            return;
        }

        var price = entry.Definition.Price;
        if (!Mathf.Approximately(price, _lastSeenPrice))
        {
            _lastSeenPrice = price;
            _priceChangedAt = Time.unscaledTime;
            return;
        }

        // A negative marker means the price is steady, so the panel is not rebuilt every frame.
        if (_priceChangedAt < 0f || Time.unscaledTime - _priceChangedAt < PriceRefreshDelay)
        {
            return;
        }

        _priceChangedAt = -1f;
        Main.Log($"ProductManager: Price changed to {price} for {entry.Definition.ID}", false, false, true);
        UpdateSalesInfoPanel(entry);
    }

    public void UpdateSalesInfoPanel(ProductEntry entry, float? overridePrice = null)
    {
        // The formatter tracks only one calculator, so the old one is cancelled before a new one
        // replaces it.
        _salesInfoFormatter.CancelPendingCalculation();
        SelectedProduct = entry;
        // Syncing the seen price to what is now shown keeps the repaint poll from treating it as a
        // fresh change.
        _lastSeenPrice = entry != null && entry.Definition != null ? entry.Definition.Price : -1f;
        _priceChangedAt = -1f;
        _salesPanel.IsVisible = true;
        _salesPanel.ScrollPosition = Vector2.zero;
        _salesPanel.Content = _salesInfoFormatter.FormatSalesInfo(entry, overridePrice);
    }

    public void UpdateContactInfoPanel(Customer customer)
    {
        if (customer == null)
        {
            _contactPanel.IsVisible = false;
            return;
        }

        // A missing piece hides the panel rather than leaving the last customer's text on screen.
        if (customer.customerData == null || customer.NPC == null || customer.NPC.RelationData == null)
        {
            Main.Log("Contact info panel skipped because customer data, NPC, or relation data is null.", false, true, false);
            _contactPanel.IsVisible = false;
            return;
        }

        var timeManager = NetworkSingleton<TimeManager>.Instance;
        if (timeManager == null)
        {
            Main.Log("Contact info panel skipped because TimeManager is unavailable.", false, true, false);
            _contactPanel.IsVisible = false;
            return;
        }
        var currentDay = timeManager.CurrentDay;

        SelectedCustomer = customer;
        _contactPanel.IsVisible = true;
        _contactPanel.ScrollPosition = Vector2.zero;
        _contactPanel.Content = CustomerInfoFormatter.FormatCustomerInfo(customer, customer.customerData,
            customer.NPC.RelationData, currentDay);
    }

    private void DrawSalesInfoPanel()
    {
        _panelRenderer.DrawPanel(_salesPanel, 420,800);
    }

    private void DrawContactInfoPanel()
    {
        _panelRenderer.DrawPanel(_contactPanel, 440, 700);
    }

    public void OnGUI()
    {
        // Ignore GUI calls in preview scene
        if (SceneManager.GetActiveScene().name != "Main")
        {
            return;
        }

        {
            var phoneInstance = PlayerSingleton<Phone>.Instance;
            // Nothing is drawn while the phone is closed.
            if (phoneInstance == null || !phoneInstance.IsOpen)
            {
                return;
            }

            var homescreenInstance = PlayerSingleton<HomeScreen>.Instance;
            if (!homescreenInstance.isOpen)
            {
                // The counter offer label is shown only off the home screen and while the
                // counteroffer interface is open.
                if (PlayerSingleton<MessagesApp>.Instance != null && PlayerSingleton<MessagesApp>.Instance
                    .CounterofferInterface.IsOpen)
                {
                    if (Config.CounterOfferDarkModeEnabled.Value)
                    {
                        // Set the GUI background color to dark blue
                        GUI.backgroundColor = new Color(0.15f, 0.15f, 0.20f, 0.95f);
                        _displayTextStyle.normal.textColor = Color.white;
                    }
                    else
                    {
                        _displayTextStyle.normal.textColor = Color.black;
                    }

                    // Calculate the position to center the message on the screen
                    var rect = new Rect(Screen.width / 2 - 190, Screen.height / 2 - 250, 380, 70);

                    // Display the message on the screen
                    GUI.Label(rect, _counterOfferDisplayText, _displayTextStyle);

                    // Resets the tint set for dark mode so the panels drawn later in this call are
                    // not tinted.
                    GUI.backgroundColor = Color.white;
                }
            }

            if (ProductManagerApp != null && ProductManagerApp.isOpen && _salesPanel.IsVisible)
            {
                // OnGUI runs for several events per frame, so the price is polled only on Repaint,
                // once per frame.
                if (Event.current.type == EventType.Repaint)
                {
                    RefreshSalesPanelOnPriceChange();
                }

                DrawSalesInfoPanel();
            }

            if (PlayerSingleton<ContactsApp>.Instance != null && PlayerSingleton<ContactsApp>.Instance.isOpen &&
                _contactPanel.IsVisible)
            {
                DrawContactInfoPanel();
            }
        }
    }
}
