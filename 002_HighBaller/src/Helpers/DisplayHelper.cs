/*
 * Passes counter-offer display text and reason text unchanged to UIHandler's method of the same
 * name.
 */
using HighBaller.UI;

namespace HighBaller.Helpers
{
    internal static class DisplayHelper
    {
        public static void UpdateCounterOfferDisplayText(string text, string reasonText)
        {
            UIHandler.UpdateCounterOfferDisplayText(text, reasonText);
        }
    }
}
