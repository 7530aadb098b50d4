/*
 * Passes counter-offer text and its reason text unchanged to
 * UIHandler.UpdateCounterOfferDisplayText.
 */
using MelonLoader;
using UnityEngine;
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
