/*
 * Automatically replies to a customer's offered contract. It picks a deal window from config,
 * sends that window's label as a player message in the NPC's conversation, clears the reply
 * options and starts a DelayedScheduler for that customer and window. The config value Current is
 * first turned into a concrete window by reading the game clock in ResolveCurrentWindowOption,
 * before the switch runs. Every skip path logs and returns without sending anything.
 */
using System;
using HighBaller.Automation;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.UI.Phone.Messages;
using Message = Il2CppScheduleOne.Messaging.Message;
using UnityEngine;

namespace HighBaller.Core
{
    public static class DealAutoScheduler
    {
        /// <summary>
        /// Finds the game window that contains the current time and returns the DealWindow whose
        /// value is that window's index plus one. If no more than the cutoff minutes remain in that
        /// window, it returns the following window instead. A missing TimeManager or any exception
        /// gives LateNight, and a time inside no window gives Morning.
        /// </summary>
        private static DealWindow ResolveCurrentWindowOption()
        {
            try
            {
                var tm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
                if (tm == null)
                {
                    Main.Log("Window 5: TimeManager unavailable, defaulting to Late Night.");
                    return DealWindow.LateNight;
                }

                var now = tm.CurrentTime;
                var nowMin = Il2CppScheduleOne.GameTime.TimeManager.GetMinSumFrom24HourTime(now);
                var cutoffMin = Il2CppScheduleOne.UI.Phone.Messages.DealWindowSelector.WINDOW_CUTOFF_MINS;
                // A cutoff of zero or less is replaced by 60 minutes, so the remaining-time test
                // still leaves a margin.
                if (cutoffMin <= 0) cutoffMin = 60;

                // Walks the four EDealWindow values 0 to 3 in order, and the first window
                // containing the time wins.
                for (int i = 0; i < 4; i++)
                {
                    var eWindow = (Il2CppScheduleOne.Economy.EDealWindow)i;
                    var info = Il2CppScheduleOne.Economy.DealWindowInfo.GetWindowInfo(eWindow);
                    int startMin = Il2CppScheduleOne.GameTime.TimeManager.GetMinSumFrom24HourTime(info.StartTime);
                    int endMin = Il2CppScheduleOne.GameTime.TimeManager.GetMinSumFrom24HourTime(info.EndTime);
                    if (endMin <= startMin) endMin += 1440; // wraps midnight

                    // Normalize now the same way the game does (unroll if before window start).
                    int nowNorm = nowMin;
                    // Example: a window with start 1260 and end 180 gets an end of 1620, and a
                    // time of 60 becomes 1500 and falls inside it.
                    if (nowNorm < startMin) nowNorm += 1440;

                    if (nowNorm >= startMin && nowNorm < endMin)
                    {
                        // Current window. If too close to cutoff, prefer the next window.
                        var remaining = endMin - nowNorm;
                        // The test is strictly greater, so a window with exactly the cutoff
                        // minutes left already counts as too late.
                        if (remaining > cutoffMin)
                        {
                            Main.Log($"Window 5: current time {now} -> window {eWindow} (option {i + 1}).", false, false);
                            return (DealWindow)(i + 1);
                        }
                        // Fall through: pick the next window in the cycle.
                        int nextIdx = (i + 1) % 4;
                        var nextWindow = (Il2CppScheduleOne.Economy.EDealWindow)nextIdx;
                        Main.Log($"Window 5: current window {eWindow} too close to cutoff (remaining {remaining} mins), falling back to {nextWindow} (option {nextIdx + 1}).", false, false);
                        // The modulo wraps index 3 to index 0, which is returned as value 1.
                        return (DealWindow)(nextIdx + 1);
                    }
                }

                // Reached only when none of the four windows contains the time, for example if the
                // windows leave a gap.
                Main.Log($"Window 5: current time {now} did not match any window, defaulting to Morning.");
                return DealWindow.Morning;
            }
            catch (Exception ex)
            {
                Main.Log($"Window 5 resolution error: {ex.Message} - defaulting to Late Night.");
                return DealWindow.LateNight;
            }
        }

        /// <summary>
        /// Does nothing unless enabled in config. Skips custom NPCs in NoAutomation mode or higher,
        /// and customers lacking an offered contract, NPC or conversation.
        /// </summary>
        public static void TryAutoScheduleDeal(Customer customer)
        {
            // With auto-accept off in config, nothing is logged or sent.
            if (!Config.AutoContractAcceptedEnabled.Value)
            {
                return;
            }

            // Custom NPCs in NoAutomation mode or higher are not auto-scheduled
            if (customer != null && Config.GetCustomNpcMode(customer.NPC) >= S1APINPCHandling.NoAutomation)
            {
                Main.Log($"Auto scheduling skipped for custom NPC: {(customer.customerData != null ? customer.customerData.name : (customer.NPC != null ? customer.NPC.FullName : null) ?? "unknown")}", false, false);
                return;
            }

            // This check runs after the custom NPC test, so a null customer passes that test and
            // is logged here.
            if ((customer == null) || (customer.OfferedContractInfo == null))
            {
                Main.Log("Auto scheduling skipped because the customer or offered contract is null.");
                return;
            }

            Main.Log($"Auto scheduling for {(customer.customerData != null ? customer.customerData.name : "unknown")}", false, false);

            var window = Config.AutoContractAcceptedWindow.Value;
            var npc = customer.NPC;
            // Both are required because the reply and the clearing of responses both go through
            // NPC.MSGConversation.
            if (npc == null || npc.MSGConversation == null)
            {
                Main.Log("Auto scheduling skipped because NPC or conversation is null.");
                return;
            }

            // Local helper that captures customer. It maps the chosen window to the game's
            // EDealWindow and to a display label, posts the label as a player message, removes the
            // pending reply options and then starts a DelayedScheduler for the game window. Any
            // value outside the four windows maps to LateNight in both switches.
            void SendWindowMessage(DealWindow displayedWindow)
            {
                EDealWindow gameWindow = displayedWindow switch
                {
                    DealWindow.Morning => EDealWindow.Morning,
                    DealWindow.Afternoon => EDealWindow.Afternoon,
                    DealWindow.Night => EDealWindow.Night,
                    DealWindow.LateNight => EDealWindow.LateNight,
                    _ => EDealWindow.LateNight
                };

                string messageText = displayedWindow switch
                {
                    DealWindow.Morning => "Morning",
                    DealWindow.Afternoon => "Afternoon",
                    DealWindow.Night => "Night",
                    DealWindow.LateNight => "Late Night",
                    _ => "Late Night"
                };

                customer.NPC.MSGConversation.SendMessage(new Message(
                    messageText,
                    Message.ESenderType.Player,
                    true
                ));

                customer.NPC.MSGConversation.ClearResponses();

                new DelayedScheduler(customer, gameWindow).Start();
            }

            // Resolve Window 5 (Current) from the live game clock.
            if (window == DealWindow.Current)
            {
                // The resolver returns one of the four concrete windows, so the switch below sees
                // an actual window.
                window = ResolveCurrentWindowOption();
            }

            switch (window)
            {
                case DealWindow.Morning:
                    SendWindowMessage(DealWindow.Morning);
                    break;
                case DealWindow.Afternoon:
                    SendWindowMessage(DealWindow.Afternoon);
                    break;
                case DealWindow.Night:
                    SendWindowMessage(DealWindow.Night);
                    break;
                case DealWindow.LateNight:
                    SendWindowMessage(DealWindow.LateNight);
                    break;
                // Catches any config value other than the four windows and falls back to Late
                // Night.
                default:
                    Main.Log("AutoContractAcceptedWindow is not correctly set!\nDefaulting to Late Night \nCorrect Values: DealWindow.Morning, DealWindow.Afternoon, DealWindow.Night, DealWindow.LateNight, DealWindow.Current");
                    SendWindowMessage(DealWindow.LateNight);
                    break;
            }
        }
    }
}
