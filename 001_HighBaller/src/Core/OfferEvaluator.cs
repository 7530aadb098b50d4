using HighBaller.Core.Models;
using HighBaller.Helpers;
using ScheduleOne.DevUtilities;
using ScheduleOne.UI.Phone.Messages;

namespace HighBaller.Core;

/// <summary>
/// Reads the open counter-offer screen and shows above it how likely the customer is to accept it.
/// </summary>
public static class OfferEvaluator
{
    /// <summary>
    /// Returns null when the counter-offer screen is not open or the current conversation belongs to
    /// no known customer.
    /// </summary>
    public static OfferData? GetOfferData()
    {
        var messagesApp = PlayerSingleton<MessagesApp>.Instance;
        if (messagesApp == null || messagesApp.CounterofferInterface == null || !messagesApp.CounterofferInterface.IsOpen)
        {
            return null;
        }

        var customer = CustomerHelper.GetCustomerFromMessagesApp(messagesApp);
        if (customer == null)
        {
            return null;
        }

        var counteroffer = messagesApp.CounterofferInterface;
        return new OfferData
        {
            Customer = customer,
            Product = counteroffer.selectedProduct!,
            Quantity = counteroffer.quantity,
            Price = counteroffer.PriceSelector.SelectedAmount
        };
    }

    public static void OfferPriceChangeCheckWithLog()
    {
        OfferPriceChangeCheck(true);
    }

    public static void OfferPriceChangeCheckNoLog()
    {
        OfferPriceChangeCheck(false);
    }

    /// <summary>
    /// The offer is measured against the customer's offered contract, or, as FindOptimalPrice does
    /// without one, against the request itself. An offer over max spend is reported as such even
    /// when its chance is high.
    /// </summary>
    private static void OfferPriceChangeCheck(bool log)
    {
        var offer = GetOfferData();
        if (offer == null || offer.Product == null)
        {
            return;
        }

        var entries = offer.Customer.OfferedContractInfo?.Products?.entries;
        var initialOffer = entries is { Count: > 0 } && entries[0].Quantity > 0
            ? new InitialOfferData { ProductId = entries[0].ProductID, Quantity = entries[0].Quantity, Payment = offer.Customer.OfferedContractInfo!.Payment }
            : new InitialOfferData { ProductId = offer.Product.ID, Quantity = Math.Max(offer.Quantity, 1), Payment = Math.Max(offer.Price, 1f) };

        var probability = DealCalculator.CalculateSuccessProbability(offer.Customer, offer.Product, offer.Quantity, offer.Price, initialOffer);
        var maxSpend = DealCalculator.CalculateSpendingLimits(offer.Customer).MaxSpend;
        var minProbability = Config.MinSuccessProbability.Value;

        var text = $"Success chance: {probability * 100f:F1}%";
        var reason = offer.Price > maxSpend
            ? $"Over max spend (${maxSpend:F0})"
            : probability < minProbability
                ? $"Below minimum of {minProbability * 100f:F0}%"
                : $"Meets minimum of {minProbability * 100f:F0}%";

        DisplayHelper.UpdateCounterOfferDisplayText(text, reason);
        if (log)
        {
            Main.Log($"Counter-offer {offer.Quantity}x {offer.Product.Name} for ${offer.Price:F0}: {text}, {reason}");
        }
    }
}
