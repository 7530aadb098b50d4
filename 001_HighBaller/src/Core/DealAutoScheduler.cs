/*
 * Picks a deal window for a customer's offered contract and books it without player input.
 * TryAutoScheduleDeal checks the config switch, the custom-NPC mode and the customer, offer and
 * conversation. It reads the configured window and, for Current, asks ResolveCurrentWindowOption
 * to choose one from game time. It then posts the window's label as a player message, clears the
 * conversation's response options, and passes the customer and the game's window value to a
 * DelayedScheduler.
 */
using System;
using HighBaller.Automation;
using ScheduleOne.Economy;
using ScheduleOne.GameTime;
using ScheduleOne.Messaging;
using UnityEngine;

namespace HighBaller.Core
{
    public static class DealAutoScheduler
    {
        /// <summary>
        /// Maps the current game time to a DealWindow option numbered as the EDealWindow index plus
        /// 1. A window with WINDOW_CUTOFF_MINS minutes or less left moves to the next one, wrapping
        /// from the last to the first. A missing TimeManager or an error gives LateNight; no match
        /// gives Morning.
        /// </summary>
        private static DealWindow ResolveCurrentWindowOption()
        {
            try
            {
                var timeManager = ScheduleOne.DevUtilities.NetworkSingleton<TimeManager>.Instance;
                if (timeManager == null)
                {
                    Main.Log("Window 5: TimeManager unavailable, defaulting to Late Night.", debug: true);
                    return DealWindow.LateNight;
                }

                var timeOfDay = timeManager.CurrentTime;
                var actualTime = TimeManager.GetMinSumFrom24HourTime(timeOfDay);
                var minRemainingIntervalMinutes = ScheduleOne.UI.Phone.Messages.DealWindowSelector.WINDOW_CUTOFF_MINS;

                // Only the first four EDealWindow values, 0 to 3, are checked in order, and the
                // first window containing the time wins.
                for (var i = 0; i < 4; i++)
                {
                    var window = (EDealWindow)i;
                    var windowInfo = DealWindowInfo.GetWindowInfo(window);
                    var windowStart = TimeManager.GetMinSumFrom24HourTime(windowInfo.StartTime);
                    var windowEnd = TimeManager.GetMinSumFrom24HourTime(windowInfo.EndTime);
                    // A window whose end is at or before its start crosses midnight, so its end
                    // gets a day's 1440 minutes added. For example, start 1260 and end 120 become
                    // 1260 to 1560.
                    if (windowEnd <= windowStart)
                    {
                        windowEnd += 1440;
                    }

                    var comparableActual = actualTime;
                    // A time earlier than the window start is moved into the next day so it can
                    // still fall inside a window that crosses midnight. With the window above, a
                    // time of 60 becomes 1500, which lies between 1260 and 1560.
                    if (comparableActual < windowStart)
                    {
                        comparableActual += 1440;
                    }

                    var isInWindow = comparableActual >= windowStart && comparableActual < windowEnd;
                    if (isInWindow)
                    {
                        var remainingMinutes = windowEnd - comparableActual;

                        // The remaining time must be strictly more than the cutoff; exactly the
                        // cutoff falls back.
                        if (remainingMinutes > minRemainingIntervalMinutes)
                        {
                            Main.Log($"Window 5: current time {timeOfDay} -> window {window} (option {i + 1}).");
                            return (DealWindow)(i + 1);
                        }

                        // The fallback window is returned as it is; its own remaining time is not
                        // checked against the cutoff.
                        var fallbackIndex = (i + 1) % 4;
                        Main.Log($"Window 5: current window {window} too close to cutoff (remaining {remainingMinutes} mins), falling back to {(EDealWindow)fallbackIndex} (option {fallbackIndex + 1}).");
                        return (DealWindow)(fallbackIndex + 1);
                    }
                }

                Main.Log($"Window 5: current time {timeOfDay} did not match any window, defaulting to Morning.", debug: true);
                return DealWindow.Morning;
            }
            catch (Exception ex)
            {
                Main.Log($"Window 5 resolution error: {ex.Message} - defaulting to Late Night.", debug: true);
                return DealWindow.LateNight;
            }
        }

        /// <summary>
        /// Runs only when enabled. Skips custom NPCs in NoAutomation mode or higher, and needs an
        /// offered contract and a conversation. Current is resolved from game time before mapping.
        /// </summary>
        public static void TryAutoScheduleDeal(Customer customer)
        {
            if (!Config.AutoContractAcceptedEnabled.Value)
            {
                return;
            }

            // The custom-NPC check runs before the main null check, so it is guarded by its own
            // null test on customer.
            if (customer != null && Config.GetCustomNpcMode(customer.NPC) >= S1APINPCHandling.NoAutomation)
            {
                Main.Log($"Auto scheduling skipped for custom NPC: {(customer.customerData != null ? customer.customerData.name : (customer.NPC != null ? customer.NPC.FullName : null) ?? "unknown")}");
                return;
            }

            if (customer == null || customer.OfferedContractInfo == null)
            {
                Main.Log("Auto scheduling skipped because the customer or offered contract is null.", debug: true);
                return;
            }

            Main.Log($"Auto scheduling for {(customer.customerData != null ? customer.customerData.name : "unknown")}");

            var desiredWindow = Config.AutoContractAcceptedWindow.Value;

            if (customer.NPC == null || customer.NPC.MSGConversation == null)
            {
                Main.Log("Auto scheduling skipped because NPC or conversation is null.", debug: true);
                return;
            }

            // Current is replaced here by a concrete window, so the switch below sees one of the
            // four windows whenever resolution succeeds.
            if (desiredWindow == DealWindow.Current)
            {
                desiredWindow = ResolveCurrentWindowOption();
            }

            EDealWindow window;
            string windowLabel;
            switch (desiredWindow)
            {
                case DealWindow.Morning:
                    window = EDealWindow.Morning;
                    windowLabel = "Morning";
                    break;
                case DealWindow.Afternoon:
                    window = EDealWindow.Afternoon;
                    windowLabel = "Afternoon";
                    break;
                case DealWindow.Night:
                    window = EDealWindow.Night;
                    windowLabel = "Night";
                    break;
                case DealWindow.LateNight:
                    window = EDealWindow.LateNight;
                    windowLabel = "Late Night";
                    break;
                // Any value other than the four named windows ends up here and is booked as Late
                // Night.
                default:
                    window = EDealWindow.LateNight;
                    windowLabel = "Late Night";
                    Main.Log(
                        "AutoContractAcceptedWindow is not correctly set!\nDefaulting to Late Night \nCorrect Values: DealWindow.Morning, DealWindow.Afternoon, DealWindow.Night, DealWindow.LateNight, DealWindow.Current",
                        debug: true);
                    break;
            }

            // The label goes into the conversation as a player message. The pending responses are
            // cleared afterwards so the choice that was just answered is not offered again.
            customer.NPC.MSGConversation.SendMessage(new Message(windowLabel, Message.ESenderType.Player, true, -1), true, true);
            customer.NPC.MSGConversation.ClearResponses(true);

            // The booking itself is handed to DelayedScheduler with the same customer and the
            // mapped game window, and it is started at once.
            var delayedScheduler = new DelayedScheduler(customer, window);
            delayedScheduler.Start();
        }
    }
}
