/*
 * Harmony patch on ProductManagerApp.SelectProduct. Before the selection runs, it stores the app
 * instance for UIHandler and applies PriceButtonFix. After it runs, it rebuilds the sales info
 * panel for the chosen entry.
 */
using HarmonyLib;
using HighBaller.UI;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using MelonLoader;

namespace HighBaller.Patches.Sales;

[HarmonyPatch(typeof(ProductManagerApp), nameof(ProductManagerApp.SelectProduct))]
public static class ProductManagerSelectProductPatch
{
    public static void Prefix(ProductManagerApp __instance, ProductEntry entry)
    {
        // Store reference for dynamic price tracking
        UIHandler.ProductManagerApp = __instance;

        PriceButtonFix.Apply(__instance);
    }

    /// <summary>
    /// Runs after SelectProduct, so the panel is built once the game has finished its own
    /// selection.
    /// </summary>
    private static void Postfix(ProductEntry entry)
    {
        Melon<Main>.Instance.UIHandler.UpdateSalesInfoPanel(entry);
    }
}
