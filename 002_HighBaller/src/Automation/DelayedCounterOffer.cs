using System.Collections;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace HighBaller.Automation;

/// <summary>
/// Answers an order after a short delay: accepts it as offered, or sends the computed counter-offer.
/// Accepting goes through AcceptContractClicked and a counter-offer through SendCounteroffer, so the
/// patches on those schedule the deal as if the player had tapped.
/// </summary>
public class DelayedCounterOffer(Customer customer, ProductDefinition? product, int bestQuantity, float newPrice, bool acceptOnly)
{
    /// <summary>
    /// Seconds every automatic reply waits, so it does not arrive the instant the order does.
    /// </summary>
    internal const float ReplyDelay = 1f;

    public void Start()
    {
        MelonCoroutines.Start(Run());
    }

    private IEnumerator Run()
    {
        yield return WaitToReply();

        if (acceptOnly)
        {
            Main.Log($"Auto accepting the order of {customer.NPC.FullName}");
            customer.AcceptContractClicked();
        }
        else
        {
            Main.Log($"Auto counter-offer to {customer.NPC.FullName}: {bestQuantity}x {product!.Name} for ${newPrice:F0}");
            customer.SendCounteroffer(product, bestQuantity, newPrice);
        }
    }

    /// <summary>
    /// Waits the reply delay, then, while DelayAutoResponseDuringSave is on, for as long as the game
    /// is saving.
    /// </summary>
    internal static IEnumerator WaitToReply()
    {
        yield return new WaitForSeconds(ReplyDelay);

        while (Config.DelayAutoResponseDuringSave.Value && IsSaving())
        {
            yield return null;
        }
    }

    private static bool IsSaving()
    {
        var saveManager = Singleton<SaveManager>.Instance;
        return saveManager != null && saveManager.IsSaving;
    }
}
