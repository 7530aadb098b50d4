/*
 * Postfix on the contacts detail panel's Open that logs the NPC's relation data, then resolves the
 * NPC to a customer and shows that customer in the mod's contact info panel. NPCs that are not
 * customers clear both the contact panel and the sales panel.
 */
using HarmonyLib;
using HighBaller.Helpers;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using MelonLoader;

namespace HighBaller.Patches.Contacts
{
    [HarmonyPatch(typeof(ContactsDetailPanel), nameof(ContactsDetailPanel.Open))]
    public static class ContactsDetailPanelOpenPatch
    {
        [HarmonyPostfix]
        public static void Postfix(NPC npc, ContactsDetailPanel __instance)
        {
            if (npc == null)
            {
                return;
            }
            Main.Log($"RelationCircle: {npc.ID}, Name: {npc.FullName}, RelationDelta: {npc.RelationData.RelationDelta}, Unlocked: {npc.RelationData.Unlocked}");
            // A null result here covers every NPC that has no customer behind it.
            var customer = CustomerHelper.GetCustomerFromNpc(npc);
            if (customer == null)
            {
                Main.Log("Not a customer");
                // Hidden so the contact panel never keeps showing a previous customer's details.
                Melon<Main>.Instance.UIHandler.UpdateContactInfoPanel(null);
                Melon<Main>.Instance.UIHandler.UpdateSalesInfoPanel(null);
                return;
            }
            // Only the contact panel is refreshed for a customer; the sales panel is left as it
            // is.
            Melon<Main>.Instance.UIHandler.UpdateContactInfoPanel(customer);
        }
    }
}
