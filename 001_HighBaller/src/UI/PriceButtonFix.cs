/*
 * Finds the Add and Remove buttons under a grandparent named "AskingPrice" in the product app's
 * detail panel, and adds listeners that change the active product's price by +1 or -1. The set of
 * wired instance IDs keeps repeat calls to Apply from adding a second listener to the same button.
 */
using UnityEngine.UI;
using ScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

namespace HighBaller.UI;

internal static class PriceButtonFix
{
    private static readonly HashSet<int> Wired = new();

    internal static void Apply(ProductManagerApp app)
    {
        if (app == null) return;
        var detail = app.GetComponentInChildren<ProductAppDetailPanel>(true);
        if (detail == null) return;
        foreach (var button in detail.GetComponentsInChildren<Button>(true))
        {
            var parent = button.transform.parent;
            if (parent == null || parent.parent == null) continue;
            if (parent.parent.name != "AskingPrice") continue;

            float delta;
            if (button.name == "Add") delta = 1f;
            else if (button.name == "Remove") delta = -1f;
            else continue;
            if (!Wired.Add(button.GetInstanceID())) continue;

            button.onClick.AddListener(new UnityAction(() => Click(detail, delta)));
            Main.Log($"Wired Products asking-price '{button.name}' button ({delta:+0;-0})");
        }
    }

    private static void Click(ProductAppDetailPanel panel, float change)
    {
        // Clicks with no active product do nothing.
        if (panel == null || panel.ActiveProduct == null) return;
        panel.AdjustPrice(change);
    }
}
