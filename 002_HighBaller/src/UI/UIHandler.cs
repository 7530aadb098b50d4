/*
 * IMGUI overlay drawn only in the "Main" scene while the phone is open. It shows counter-offer
 * text on the counter-offer screen, the sales panel in the product manager app, and the contact
 * panel in the contacts app. UpdateSalesInfoPanel fills the sales panel through SalesInfoFormatter
 * and resets price tracking. On each repaint, RefreshSalesPanelOnPriceChange watches the selected
 * product's price and rebuilds the panel once that price has stayed stable. Static members are
 * shared with the Harmony patches, such as ProductManagerApp set on product selection and the
 * counter-offer text.
 */
using HighBaller.Helpers;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HighBaller.UI;

public class UIHandler
{
    /// <summary>
    /// Seconds of unscaled time a new price must stay unchanged before the panel is rebuilt.
    /// </summary>
    private const float PriceRefreshDelay = 0.4f;

    // Static UI elements

    internal static ProductManagerApp? ProductManagerApp;
    /// <summary>
    /// Written by the static UpdateCounterOfferDisplayText and drawn in OnGUI.
    /// </summary>
    private static string _counterOfferDisplayText = "";

    // Panels

    private readonly PanelState _contactPanel;
    private GUIStyle? _displayTextStyle;

    // Helpers

    private readonly PanelRenderer _panelRenderer;
    private readonly SalesInfoFormatter _salesInfoFormatter;
    private readonly PanelState _salesPanel;
    /// <summary>
    /// -1 means no product has been seen.
    /// </summary>
    private float _lastSeenPrice = -1f;
    /// <summary>
    /// -1 means no rebuild is pending.
    /// </summary>
    private float _priceChangedAt = -1f;

    public UIHandler()
    {
        InitializeStyles();

        _salesPanel = new PanelState("Sales Information");
        _contactPanel = new PanelState("Contact Information");

        _salesInfoFormatter = new SalesInfoFormatter(_salesPanel);
        _panelRenderer = new PanelRenderer(_salesPanel, _contactPanel);
    }

    public static ProductEntry? SelectedProduct { get; set; }
    public static Customer? SelectedCustomer { get; set; }

    private void InitializeStyles()
    {
        // White background texture; the text colour is chosen each frame in OnGUI.
        _displayTextStyle = new GUIStyle("label")
        {
            fontSize = 18,
            normal = { background = Texture2D.whiteTexture },
            alignment = TextAnchor.MiddleCenter
        };
    }

    public static void UpdateCounterOfferDisplayText(string text, string reasonText)
    {
        // Joined with a newline, so the label shows the text and the reason on two lines.
        _counterOfferDisplayText = text + "\n" + reasonText;
    }

    /// <summary>
    /// The first frame with a different price records it and the time, then returns. Later frames
    /// at that price rebuild once the delay has passed. For example, a change 10→12 at t=5.0 is
    /// still waiting at 5.3 and rebuilds after 5.4. Each further change restarts the wait.
    /// </summary>
    private void RefreshSalesPanelOnPriceChange()
    {
        ProductEntry? entry = SelectedProduct;
        if (entry == null || entry.Definition == null) return;

        float currentPrice = entry.Definition.Price;

        if (!Mathf.Approximately(currentPrice, _lastSeenPrice))
        {
            _lastSeenPrice = currentPrice;
            _priceChangedAt = Time.unscaledTime;
            return;
        }

        // A stable price with nothing pending never triggers a rebuild.
        if (_priceChangedAt < 0f || Time.unscaledTime - _priceChangedAt < PriceRefreshDelay) return;

        _priceChangedAt = -1f;
        Main.Log($"ProductManager: Price changed to {currentPrice} for {entry.Definition.ID}", false, false, true);
        UpdateSalesInfoPanel(entry);
    }

    public void UpdateSalesInfoPanel(ProductEntry? entry, float? overridePrice = null)
    {
        // Cancel any delayed price calculation from the previous product
        _salesInfoFormatter.CancelPendingCalculation();

        // Update references for dynamic price tracking
        SelectedProduct = entry;
        // Seeds the current price so the next repaint does not treat it as a change.
        _lastSeenPrice = entry != null && entry.Definition != null ? entry.Definition.Price : -1f;
        _priceChangedAt = -1f;

        _salesPanel.IsVisible = true;
        _salesPanel.ScrollPosition = Vector2.zero;
        _salesPanel.Content = _salesInfoFormatter.FormatSalesInfo(entry, overridePrice);
    }

    /// <summary>
    /// Hides the panel when the customer, its data, NPC, relation data or TimeManager is missing.
    /// SelectedCustomer changes only when the panel is actually filled.
    /// </summary>
    public void UpdateContactInfoPanel(Customer? customer)
    {
        if (customer == null)
        {
            _contactPanel.IsVisible = false;
            return;
        }

        if (customer.customerData == null || customer.NPC == null || customer.NPC.RelationData == null)
        {
            Main.Log("Contact info panel skipped because customer data, NPC, or relation data is null.", debugOnly: true);
            _contactPanel.IsVisible = false;
            return;
        }

        TimeManager? timeManager = NetworkSingleton<TimeManager>.Instance;
        if (timeManager == null)
        {
            Main.Log("Contact info panel skipped because TimeManager is unavailable.", debugOnly: true);
            _contactPanel.IsVisible = false;
            return;
        }

        EDay currentDay = timeManager.CurrentDay;

        SelectedCustomer = customer;
        _contactPanel.IsVisible = true;
        _contactPanel.ScrollPosition = Vector2.zero;
        _contactPanel.Content = CustomerInfoFormatter.FormatCustomerInfo(customer, customer.customerData, customer.NPC.RelationData, currentDay);
    }

    private void DrawSalesInfoPanel()
    {
        _panelRenderer.DrawPanel(_salesPanel, 420f, 800f);
    }

    private void DrawContactInfoPanel()
    {
        _panelRenderer.DrawPanel(_contactPanel, 440f, 700f);
    }

    public void OnGUI()
    {
        // Returns before any drawing outside the scene named "Main".
        if (SceneManager.GetActiveScene().name != "Main") return;

        Phone? phone = PlayerSingleton<Phone>.Instance;
        if (phone == null || !phone.IsOpen) return;

        // --- Counter-offer display ---
        bool isOnCounterOfferScreen = PlayerSingleton<HomeScreen>.Instance.isOpen == false
                                      && PlayerSingleton<MessagesApp>.Instance != null
                                      && PlayerSingleton<MessagesApp>.Instance.CounterofferInterface.IsOpen;

        if (isOnCounterOfferScreen)
        {
            if (Config.CounterOfferDarkModeEnabled.Value)
            {
                // Dark background for readability against the grey counter-offer interface
                GUI.backgroundColor = new Color(0.15f, 0.15f, 0.20f, 0.95f);
                // The ! assumes InitializeStyles ran in the constructor.
                _displayTextStyle!.normal.textColor = Color.white;
            }
            else
            {
                _displayTextStyle!.normal.textColor = Color.black;
            }

            // A 380 by 70 label, centred horizontally, with its top 250 pixels above the screen
            // centre.
            GUI.Label(new Rect(Screen.width / 2 - 190, Screen.height / 2 - 250, 380, 70),
                _counterOfferDisplayText, _displayTextStyle);

            // Resets the tint so the panels drawn afterwards are not darkened.
            GUI.backgroundColor = Color.white;
        }

        // product manager app
        if (ProductManagerApp != null && ProductManagerApp.isOpen && _salesPanel.IsVisible)
        {
            // OnGUI runs for several event types per frame, so the price check runs only on
            // Repaint.
            if (Event.current.type == EventType.Repaint) RefreshSalesPanelOnPriceChange();

            DrawSalesInfoPanel();
        }

        // contacts app
        if (PlayerSingleton<ContactsApp>.Instance != null && PlayerSingleton<ContactsApp>.Instance.isOpen &&
            _contactPanel.IsVisible)
            DrawContactInfoPanel();
    }
}
