/*
 * Hooks the product manager app's SelectProduct. Before it runs, the app instance is stored for
 * UIHandler's OnGUI checks and the price button adjustment is applied. After it runs, the sales
 * panel is rebuilt for the chosen entry.
 */
using HarmonyLib;

using MelonLoader;

using ScheduleOne.Product;
using ScheduleOne.UI.Phone.ProductManagerApp;

using Object = UnityEngine.Object;

namespace HighBaller.Patches.Sales;

[HarmonyPatch(typeof(ProductManagerApp), "SelectProduct")]
public static class ProductManagerSelectProductPatch
{
    public static void Prefix(ProductManagerApp __instance, ProductEntry entry)
    {
        UI.UIHandler.ProductManagerApp = __instance;

        UI.PriceButtonFix.Apply(__instance);
    }

    private static void Postfix(ProductEntry entry)
    {
        Melon<Main>.Instance.UIHandler.UpdateSalesInfoPanel(entry);
    }
}
