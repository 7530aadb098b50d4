// Tests of the rules the jobs rest on, each through the mod's own code in the loaded world.
using HighBaller;
using HighBaller.Automation;
using HighBaller.Core;
using HighBaller.Core.Models;
using HighBaller.Helpers;
using HighBaller.Patches.Handover;
using UnityEngine;

public class RuleTests
{
    /// <summary>
    /// The asked offer shared by the probability and price tests is ten units of haze for 300, so
    /// the asked unit price is 30.
    /// </summary>
    private static readonly InitialOfferData Asked = new() { ProductId = "haze", Quantity = 10, Payment = 300 };

    [Fact]
    public void SuccessProbability_AcceptsBetterValue_RefusesPoorValue_GradesBetween()
    {
        var world = Host.Start();
        var (alex, haze) = (world.Customer("alex")!, world.Products["haze"]);
        // Chance passes the total price for the quantity, not a unit price. Chance(10, 250) is
        // therefore a unit price of 25 against the asked 30.
        float Chance(int quantity, float price) => DealCalculator.CalculateSuccessProbability(alex, haze, quantity, price, Asked);

        // An offer cheaper than the asked one, 250 for ten against 300, must be accepted with
        // certainty.
        Assert.Equal(1f, Chance(10, 250));
        // At 450 for ten, half again the asked price, the chance must land near 0.7, between
        // certain acceptance and refusal.
        Assert.InRange(Chance(10, 450), 0.69f, 0.71f);
        // A unit price of 290 keeps the value proposition at 0.12; 300 falls under it.
        Assert.InRange(Chance(10, 2900), 0.01f, 0.05f);
        Assert.Equal(0f, Chance(10, 3000));
        // A zero quantity gives a chance of zero rather than failing.
        Assert.Equal(0f, Chance(0, 300));
        // An asked offer for a product id other than haze also gives zero, even at the asked
        // price.
        Assert.Equal(0f, DealCalculator.CalculateSuccessProbability(alex, haze, 10, 300,
            new InitialOfferData { ProductId = "unknown", Quantity = 10, Payment = 300 }));
    }

    [Fact]
    public void OptimalPrice_StaysUnderMaxSpend()
    {
        var world = Host.Start();
        var (alex, haze) = (world.Customer("alex")!, world.Products["haze"]);
        // Best fixes the quantity at 10 and the other float at 0, so only the start price and the
        // max spend vary.
        int Best(float start, float maxSpend) => DealCalculator.FindOptimalPrice(alex, haze, 10, start, maxSpend, 0f, Asked);

        // A max spend of 100.5 allows 100, but a limit of exactly 100 drops the result to 99, so
        // the price stays strictly under the limit.
        Assert.Equal(100, Best(1f, 100.5f));
        Assert.Equal(99, Best(1f, 100f));
        // A max spend of zero leaves the start price in place, and 300.7 comes back as 300, not
        // rounded up.
        Assert.Equal(300, Best(300.7f, 0f));
    }

    [Fact]
    public void OptimalQuantity_IncreasesRoundsAndPrices_AsConfigured()
    {
        (int Quantity, int Price) Best(string preferences, int quantity)
        {
            // Each call starts a fresh world, so each config string takes effect alone and no
            // setting leaks between cases.
            var world = Host.Start(preferences);
            var asked = new InitialOfferData { ProductId = "haze", Quantity = quantity, Payment = 300 };
            return DealCalculator.FindOptimalQuantity(world.Customer("alex")!, world.Products["haze"], quantity, 300, asked);
        }

        // The default config keeps the asked quantity of 10 and finds a price of 416, which the
        // last case compares against.
        Assert.Equal((10, 416), Best("", 10));
        Assert.True(Best(Host.Automation + "IncreaseQuantityEnabled = true\n", 10).Quantity > 10);
        Assert.Equal(10, Best(Host.Automation + "RoundQuantityToNearest5 = true\n", 12).Quantity);
        // Rounding to the nearest five takes 12 to 10, but takes 3 up to 5 rather than down to
        // zero.
        Assert.Equal(5, Best(Host.Automation + "RoundQuantityToNearest5 = true\n", 3).Quantity);
        Assert.True(Best(Host.Deals + "MinSuccessProbability = 0.5\n", 10).Price > 416);
    }

    [Fact]
    public void PackageSelection_FillsExactlyFromTheLargestPackages_OrNotAtAll()
    {
        // Stock builds one stack from a unit size, a slot name and a count, always of Standard
        // quality.
        ProductPackage<string> Stock(int size, string slot, int count) => new(size, slot, count, EQuality.Standard);

        // Twelve from baggies of 1 and jars of 5 is two jars for 10 plus two baggies. The result
        // lists the largest size first, with AvailableQuantity holding the count taken.
        var fit = HandoverPackageSelector.FindOptimalPackages([Stock(1, "baggies", 6), Stock(5, "jars", 4)], 12);
        Assert.Equal([("jars", 2), ("baggies", 2)], fit.Select(p => (p.Slot, p.AvailableQuantity)));
        // The greedy pass takes the box and leaves 2 that the jars cannot make; the jars alone fit.
        Assert.Equal([("jars", 3)], HandoverPackageSelector.FindOptimalPackages([Stock(10, "box", 1), Stock(4, "jars", 3)], 12).Select(p => (p.Slot, p.AvailableQuantity)));
        // Twenty-one cannot be made from fives, and zero asks for nothing, so both give an empty
        // list rather than a partial fill.
        Assert.Empty(HandoverPackageSelector.FindOptimalPackages([Stock(5, "jars", 4)], 21));
        Assert.Empty(HandoverPackageSelector.FindOptimalPackages([Stock(5, "jars", 4)], 0));
    }

    [Fact]
    public void CurrentWindow_FollowsTheClock_WrapsPastMidnight_AndFallsBackNearTheCutoff()
    {
        var world = Host.Start(Host.Automation + "AutoContractAcceptedEnabled = true\nAutoDealWindow = Current\n");
        var alex = world.Customer("alex")!;
        // Times are on a clock in hours and minutes; 100 and 2300 both map to Late Night across
        // midnight. Each accept leaves the chosen window as the newest message.
        foreach (var (time, window) in new[] { (100, "Late Night"), (1000, "Afternoon"), (2300, "Late Night"), (500, "Morning") })
        {
            world.Clock.CurrentTime = time;
            alex.OfferedContractInfo = World.Order(world.Products["haze"], 10, 300);
            alex.AcceptContractClicked();
            Assert.Equal(window, alex.Messages().Last());
        }
    }

    [Fact]
    public void PaymentAndQuantity_RoundToPackagesOfFiveAndPaymentsOfFive()
    {
        var world = Host.Start();
        var alex = world.Customer("alex")!;
        (float, int) Order(string product, float price) =>
            CustomerHelper.CalculatePaymentQuantity(world.Products[product], alex, price) is { } o ? (o.Payment, o.Quantity) : default;

        // 232.8 to spend at 10 is 23 units, rounded down to 20; 11.64 x 20 = 232.8 pays 235.
        Assert.Equal((235f, 20), Order("haze", 10));
        Assert.Equal((280f, 6), Order("haze", 40));
        // Powder at 120 still yields a result, just with both values zero, unlike finn below, who
        // gets null.
        Assert.Equal((0f, 0), Order("powder", 120));
        Assert.Null(CustomerHelper.CalculatePaymentQuantity(world.Products["haze"], world.Customer("finn"), 40));
    }

    [Fact]
    public void CustomerLookup_ByConversationOrName_FirstKnownCustomerWins()
    {
        var world = Host.Start();
        var (alex, chris) = (world.Customer("alex")!, world.Customer("chris")!);

        Assert.Same(chris, CustomerHelper.GetCustomerFromConversation(chris.NPC.MSGConversation));
        // A new conversation whose contact name differs only in case still resolves to alex.
        Assert.Same(alex, CustomerHelper.GetCustomerFromConversation(new MSGConversation("ALEX MORENO")));
        chris.NPC.MSGConversation!.ContactName = "Alex Moreno";
        // After chris's conversation is renamed to Alex Moreno, the lookup returns alex, so a name
        // match on an earlier known customer wins over the conversation's owner.
        Assert.Same(alex, CustomerHelper.GetCustomerFromConversation(chris.NPC.MSGConversation));
        // Dana is a contact but not a known customer, so the lookup gives null.
        Assert.Null(CustomerHelper.GetCustomerFromNpc(world.Contacts["dana"]));
    }

    [Fact]
    public void CustomNpcMode_AppliesOnlyToNpcsThatS1ApiMarksCustom()
    {
        var world = Host.Start(Host.Features + "S1APINPCHandling = NoAutomation\n");

        // Eli is marked custom, so he gets the configured NoAutomation mode. Alex and a null NPC
        // fall back to Include.
        Assert.Equal(S1APINPCHandling.NoAutomation, Config.GetCustomNpcMode(world.Contacts["eli"]));
        Assert.Equal(S1APINPCHandling.Include, Config.GetCustomNpcMode(world.Contacts["alex"]));
        Assert.Equal(S1APINPCHandling.Include, Config.GetCustomNpcMode(null));
        // The first wrapper of an NPC decides.
        S1API.Entities.NPC.All.Insert(0, new S1API.Entities.NPC { S1NPC = world.Contacts["finn"], IsCustomNPC = false });
        Assert.Equal(S1APINPCHandling.Include, Config.GetCustomNpcMode(world.Contacts["finn"]));
    }

    [Fact]
    public void PanelLines_AreDrawnFromTheirTags()
    {
        var world = Host.Start();
        world.Select("haze");
        var shown = Host.Screen();

        // The green of Potential Customers and the cream of Average Order Size come from each
        // line's tag.
        Assert.Equal(new Color(0.3f, 1f, 0.4f), shown.ValueOf("Potential Customers:")!.Style!.normal.textColor);
        Assert.Equal(new Color(1f, 0.95f, 0.8f), shown.ValueOf("Average Order Size:")!.Style!.normal.textColor);
        Assert.Null(shown.ValueOf("Customer Appeal:"));
        // Lines beginning "Average: " are indented to x 40.
        Assert.Contains(shown, d => d.Text.StartsWith("Average: ") && d.Rect.x == 40);
        Assert.Contains(shown, d => d.Text == "Market Analysis" && d.Style!.fontStyle == FontStyle.Bold);
    }

    [Fact]
    public void SalesPanel_RefreshesOnlyOnceTheNewPriceHoldsStill()
    {
        var world = Host.Start();
        world.Select("haze");
        // Each click raises the price by one. Two clicks 0.3 seconds apart still show 40, and 42
        // appears only after the last click has held still for 0.5 seconds.
        world.AddPrice.onClick.Invoke();
        Host.Frames(0.3f);
        world.AddPrice.onClick.Invoke();
        Host.Frames(0.3f);
        Assert.Equal("$40.00", Host.Screen().ValueOf("Base Price:")!.Text);
        Host.Frames(0.2f);
        Assert.Equal("$42.00", Host.Screen().ValueOf("Base Price:")!.Text);
    }

    [Fact]
    public void PriceSearch_FindsTheBestAndNoLossPrices_AndNeverReportsAfterCancel()
    {
        var world = Host.Start();
        var haze = world.Products["haze"];
        var appeals = CustomerHelper.GetKnownCustomers().Select(c => new CustomerAppeal { Customer = c }).ToList();
        // Revenue sums the payments of every known customer at one integer price, counting a null
        // order as zero. It is the reference the search must match.
        float Revenue(int price) => appeals.Sum(a => CustomerHelper.CalculatePaymentQuantity(haze, a.Customer, price)?.Payment ?? 0f);
        (float Optimal, float NoLoss, float Revenue, int Units)? result = null;

        new DelayedPriceCalculator(haze, appeals, 40f, 1f, 100f, r => result = r).Start();
        // Start does not report at once; the result comes through the callback after frames run.
        Assert.Null(result);
        Host.Frames(0.5f);
        Assert.Equal(43f, result!.Value.NoLoss);
        // The reported revenue must equal the best over every integer price from 1 to 100, and the
        // reported optimal price must reproduce it.
        Assert.Equal(Enumerable.Range(1, 100).Max(Revenue), result.Value.Revenue);
        Assert.Equal(Revenue((int)result.Value.Optimal), result.Value.Revenue);

        result = null;
        var cancelled = new DelayedPriceCalculator(haze, appeals, 40f, 1f, 100f, r => result = r);
        cancelled.Start();
        // Cancelling right after Start means the callback never fires, even after half a second of
        // frames.
        cancelled.Cancel();
        Host.Frames(0.5f);
        Assert.Null(result);
        // An empty appeal list evaluates to zero acceptance.
        Assert.Equal(0f, PriceOptimizer.EvaluatePriceAcceptance(haze, [], 40f));
    }
}
