using System.Collections;
using MelonLoader;
using Il2CppScheduleOne.Economy;

namespace HighBaller.Automation;

/// <summary>
/// Schedules an accepted deal in the given window once the automatic reply delay has passed.
/// </summary>
public class DelayedScheduler(Customer customer, EDealWindow window)
{
    public void Start()
    {
        MelonCoroutines.Start(Run());
    }

    private IEnumerator Run()
    {
        yield return DelayedCounterOffer.WaitToReply();

        Main.Log($"Scheduling the deal with {customer.NPC.FullName} in the {window} window");
        customer.PlayerAcceptedContract(window);
    }
}
