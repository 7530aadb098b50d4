/*
 * Finds the Add and Remove buttons under the "AskingPrice" object in the Products app detail panel
 * and gives each one a click listener that adjusts the active product's price by 1 or -1. Buttons
 * are tracked by instance ID, so calling Apply again does not add duplicate listeners.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HighBaller.UI;

// Wires the Products app asking-price +/- buttons to ProductAppDetailPanel.AdjustPrice.
// The amounts come from the button name (Add = +1, Remove = -1).
internal static class PriceButtonFix
{
    /// <summary>
    /// Instance IDs of buttons that already have a listener; entries are never removed.
    /// </summary>
    private static readonly HashSet<int> Wired = new();

    internal static void Apply(ProductManagerApp app)
    {
        if (app == null) return;
        var detail = app.GetComponentInChildren<ProductAppDetailPanel>(true);
        if (detail == null) return;

        foreach (var btn in detail.GetComponentsInChildren<Button>(true))
        {
            var parent = btn.transform.parent;
            // Only buttons whose grandparent is named "AskingPrice" are handled; any other button
            // is skipped.
            if (parent == null || parent.parent == null || parent.parent.name != "AskingPrice") continue;
            float change;
            if (btn.name == "Add") change = 1f;
            else if (btn.name == "Remove") change = -1f;
            else continue;
            // HashSet.Add returns false for an ID already present, which stops a second listener
            // on the same button.
            if (!Wired.Add(btn.GetInstanceID())) continue;
            // The closure is wrapped as a UnityAction for the IL2CPP onClick event; it captures
            // this detail panel and the change amount.
            btn.onClick.AddListener((UnityAction)new System.Action(() => Click(detail, change)));
            // The format prints the change with its sign, as "+1" or "-1".
            Main.Log($"Wired Products asking-price '{btn.name}' button ({change:+0;-0})");
        }
    }

    private static void Click(ProductAppDetailPanel panel, float change)
    {
        // Clicks made while no product is selected do nothing.
        if (panel == null || panel.ActiveProduct == null) return;
        panel.AdjustPrice(change);
    }
}
