/*
 * After the phone contacts panel opens for an NPC, logs its relationship state and shows the
 * matching customer in the mod's contact-info panel, or clears both the contact and sales panels
 * when the NPC is not a customer.
 */
using HarmonyLib;
using HighBaller.Core;
using HighBaller.Helpers;
using MelonLoader;
using ScheduleOne.UI.Phone.ContactsApp;
using ScheduleOne.Economy;
using ScheduleOne.NPCs;

namespace HighBaller.Patches.Contacts
{
    [HarmonyPatch(typeof(ContactsDetailPanel), "Open")]
    public static class ContactsDetailPanelOpenPatch
    {
        [HarmonyPostfix]
        public static void Postfix(NPC npc, ContactsDetailPanel __instance)
        {
            // Returns before logging, because the log line reads npc.ID and npc.RelationData.
            if (npc == null) return;
            
            Main.Log($"RelationCircle: {npc.ID}, Name: {npc.FullName}, RelationDelta: {npc.RelationData.RelationDelta}, Unlocked: {npc.RelationData.Unlocked}");

            var customer = CustomerHelper.GetCustomerFromNpc(npc);
            if (customer == null)
            {
                Main.Log("Not a customer");
                Melon<Main>.Instance.UIHandler.UpdateContactInfoPanel(null);
                Melon<Main>.Instance.UIHandler.UpdateSalesInfoPanel(null);
                return;
            }

            // For a customer only the contact-info panel is refreshed; the sales panel is not
            // touched on this path.
            Melon<Main>.Instance.UIHandler.UpdateContactInfoPanel(customer);
        }
    }
}
