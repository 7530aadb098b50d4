// One test a job of the mod, driven as the host drives it: the mod loaded through the MelonLoader
// stand-in, the game's own events called on the stand-in world, frames run, the result read back.
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

public class JobTests
{
    private const string AutoCounter = Host.Automation + "AutoCounterOfferEnabled = true\n";
    private const string AutoSchedule = Host.Automation + "AutoContractAcceptedEnabled = true\n";

    [Fact]
    public void Load_WritesDefaults_UsesSavedValues_AndPatches()
    {
        Host.Start(Host.Deals + "MinSuccessProbability = 1.5\n" + Host.Automation + "AutoContractAcceptedWindow = Night\n");

        var saved = File.ReadAllText(MelonPreferences.FilePath);
        Assert.Contains("MinSuccessProbability = 0.99", saved);
        Assert.Contains("AutoDealWindow = Night", saved);
        Assert.DoesNotContain("AutoContractAcceptedWindow =", saved);
        Assert.Contains("AutoCounterOfferEnabled = false", saved);
        Assert.Contains("S1APINPCHandling = Include", saved);
        Assert.Contains("Initialized HighBaller Fixed v1.0.0", Host.Output);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == nameof(Customer.OfferContract));
    }

    [Fact]
    public void Scene_LogsTheProductManager_OrWarnsWithoutOne()
    {
        Host.Start(Host.Features + "DebugModeEnabled = true\n");
        Assert.Contains("ProductManager: ProductManager", Host.Output);

        // Loading the scene again unloads the world with it, so no ProductManager is left.
        SceneManager.LoadScene("Main");
        Assert.Contains("[Warning] No ProductManager found in scene.", Host.Output);
    }

    [Fact]
    public void CounterofferScreen_RaisesTheOrderToTheBestDeal_NeverLowersIt()
    {
        var world = Host.Start(Host.Automation + "RoundQuantityToNearest5 = true\n");
        var alex = world.Customer("alex")!;

        alex.OfferContract(World.Order(world.Products["haze"], 10, 300));
        world.OpenCounteroffer(alex);
        Assert.Equal(416, world.Counteroffer.PriceSelector.SelectedAmount);
        Assert.Equal(10, world.Counteroffer.quantity);

        // Over the max spend of 600, rounding to 10 units would lower the order to 599, so it stays.
        alex.OfferContract(World.Order(world.Products["haze"], 12, 650));
        world.OpenCounteroffer(alex);
        Assert.Equal(650, world.Counteroffer.PriceSelector.SelectedAmount);
        Assert.Equal(12, world.Counteroffer.quantity);
    }

    [Fact]
    public void CounterofferScreen_ShowsTheChanceAndItsReason_OnEachPriceChange()
    {
        foreach (var (darkMode, textColor) in new[] { (false, Color.black), (true, Color.white) })
        {
            var world = Host.Start(Host.Deals + $"CounterOfferDarkModeEnabled = {darkMode}\n");
            var alex = world.Customer("alex")!;
            alex.OfferContract(World.Order(world.Products["haze"], 10, 300));
            world.OpenCounteroffer(alex);
            Assert.Equal("Success chance: 98.4%\nMeets minimum of 98%", world.CounterofferText());

            world.Counteroffer.PriceSelector.ChangeAmount(34);
            Assert.Equal("Success chance: 70.1%\nBelow minimum of 98%", world.CounterofferText());

            world.Counteroffer.PriceSelector.ChangeAmount(200);
            Assert.EndsWith("%\nOver max spend ($600)", world.CounterofferText());
            Assert.Equal(textColor, Host.Screen().Single(d => d.Text.StartsWith("Success")).Style!.normal.textColor);
        }
    }

    [Fact]
    public void QuantityChange_RepricesTheCounteroffer_WithTheProportionalFallback()
    {
        var world = Host.Start();
        var alex = world.Customer("alex")!;
        alex.OfferContract(World.Order(world.Products["haze"], 10, 300));
        world.OpenCounteroffer(alex);

        world.Counteroffer.ChangeQuantity(2);
        Assert.Equal(12, world.Counteroffer.quantity);
        Assert.Equal(441, world.Counteroffer.PriceSelector.SelectedAmount);
        Assert.EndsWith("Meets minimum of 98%", world.CounterofferText());

        // At 35 units no price reaches the minimum: the order's unit price is scaled to 1050 and
        // capped one under the max spend of 600.
        world.Counteroffer.ChangeQuantity(23);
        Assert.Equal(599, world.Counteroffer.PriceSelector.SelectedAmount);
    }

    [Fact]
    public void ProductChange_ReoptimisesTheCounteroffer()
    {
        var world = Host.Start(Host.Automation + "IncreaseQuantityEnabled = true\n");
        var alex = world.Customer("alex")!;
        alex.OfferContract(World.Order(world.Products["haze"], 10, 300));
        world.OpenCounteroffer(alex);
        var (hazeQuantity, hazePrice) = (world.Counteroffer.quantity, world.Counteroffer.PriceSelector.SelectedAmount);

        world.Counteroffer.SetProduct(world.Products["crystal"]);
        Assert.NotEqual((hazeQuantity, hazePrice), (world.Counteroffer.quantity, world.Counteroffer.PriceSelector.SelectedAmount));
        Assert.EndsWith("Meets minimum of 98%", world.CounterofferText());

        // At the max spend the new product's best price is the same $599, but rounding wants 10 units.
        world = Host.Start(Host.Automation + "RoundQuantityToNearest5 = true\n");
        alex = world.Customer("alex")!;
        alex.OfferContract(World.Order(world.Products["haze"], 12, 599));
        world.OpenCounteroffer(alex);
        world.Counteroffer.SetProduct(world.Products["crystal"]);
        Assert.Equal((10, 599f), (world.Counteroffer.quantity, world.Counteroffer.PriceSelector.SelectedAmount));
    }

    [Fact]
    public void IncomingOrder_GetsAnAutomaticCounteroffer_AfterADelay()
    {
        var world = Host.Start(AutoCounter);
        var alex = world.Customer("alex")!;
        alex.OfferContract(World.Order(world.Products["haze"], 10, 300));

        Host.Frames(0.5f);
        Assert.DoesNotContain(alex.Messages(), m => m.StartsWith("How about"));
        Host.Frames(1f);
        Assert.Contains("How about 10x Haze for $416?", alex.Messages());
    }

    [Fact]
    public void OrderAtMaxSpend_IsAcceptedAsOffered()
    {
        var world = Host.Start(AutoCounter + "AutoContractAcceptedEnabled = true\n");
        var alex = world.Customer("alex")!;
        alex.OfferContract(World.Order(world.Products["haze"], 10, 600));

        Host.Frames(3f);
        Assert.DoesNotContain(alex.Messages(), m => m.StartsWith("How about"));
        Assert.Equal((600f, 10), (alex.CurrentContract!.Payment, alex.CurrentContract.ProductList.entries[0].Quantity));
    }

    [Fact]
    public void AcceptedOrder_IsScheduledInTheConfiguredWindow_TappedOrCountered()
    {
        var world = Host.Start(AutoSchedule + "AutoDealWindow = Night\n");
        var alex = world.Customer("alex")!;
        alex.OfferedContractInfo = World.Order(world.Products["haze"], 10, 300);
        alex.AcceptContractClicked();
        Assert.Equal("Night", alex.Messages().Last());
        Assert.Null(alex.CurrentContract);
        Host.Frames(1.5f);
        Assert.Equal(EDealWindow.Night, alex.CurrentContract!.DeliveryWindow);

        var chris = world.Customer("chris")!;
        chris.OfferedContractInfo = World.Order(world.Products["powder"], 2, 200);
        world.OpenCounteroffer(chris);
        world.Counteroffer.Send();
        Host.Frames(1.5f);
        Assert.Equal(EDealWindow.Night, chris.CurrentContract!.DeliveryWindow);
        Assert.Equal(world.Counteroffer.PriceSelector.SelectedAmount, chris.CurrentContract.Payment);
    }

    [Fact]
    public void AutoDealScheduling_AcceptsAnIncomingOrderWithoutCounteroffer()
    {
        var world = Host.Start(AutoSchedule);
        var alex = world.Customer("alex")!;
        alex.OfferContract(World.Order(world.Products["haze"], 10, 300));

        Host.Frames(3f);
        Assert.DoesNotContain(alex.Messages(), m => m.StartsWith("How about"));
        Assert.Equal((300f, EDealWindow.LateNight), (alex.CurrentContract!.Payment, alex.CurrentContract.DeliveryWindow));
    }

    [Fact]
    public void AlwaysAcceptCounteroffers_AcceptsAPriceTheCustomerWouldRefuse()
    {
        foreach (var alwaysAccept in new[] { true, false })
        {
            var world = Host.Start(AutoSchedule + $"AlwaysAcceptCounterOffersEnabled = {alwaysAccept}\n");
            var alex = world.Customer("alex")!;
            alex.OfferedContractInfo = World.Order(world.Products["haze"], 10, 300);
            world.OpenCounteroffer(alex);
            world.Counteroffer.PriceSelector.ChangeAmount(5000);
            world.Counteroffer.Send();
            Host.Frames(1.5f);

            Assert.Equal(alwaysAccept ? "See you in the LateNight window." : "No way.", alex.Messages().Last());
            Assert.Equal(alwaysAccept ? 5416f : null, alex.CurrentContract?.Payment);
        }
    }

    [Fact]
    public void AutomaticReplies_WaitWhileTheGameSaves()
    {
        foreach (var delayDuringSave in new[] { true, false })
        {
            var world = Host.Start(AutoCounter + Host.Features + $"DelayAutoResponseDuringSave = {delayDuringSave}\n");
            var alex = world.Customer("alex")!;
            world.Saving.IsSaving = true;
            alex.OfferContract(World.Order(world.Products["haze"], 10, 300));
            Host.Frames(3f);
            Assert.Equal(!delayDuringSave, alex.Messages().Any(m => m.StartsWith("How about")));

            world.Saving.IsSaving = false;
            Host.Frames(0.1f);
            Assert.Contains("How about 10x Haze for $416?", alex.Messages());
        }
    }

    [Fact]
    public void CompletingAContract_HandsOverAnExactFit_LowestQualityFirst_ElseRunsTheDialogue()
    {
        var world = Host.Start(Host.Automation + "AutoHandoverEnabled = true\n");
        var alex = world.Customer("alex")!;

        alex.CurrentContract = Host.Contract(alex, "haze", 12, 300);
        alex.CompleteContractDialogueChosen();
        alex.CurrentContract = Host.Contract(alex, "crystal", 5, 200);
        alex.CompleteContractDialogueChosen();
        Assert.False(world.HandoverScreen.IsOpen);
        Assert.Equal("2 jar haze (Standard), 4 baggie haze (Standard), 3 jar crystal (Premium), 2 jar powder (Standard); cash $500",
            world.DescribeInventory());

        alex.CurrentContract = Host.Contract(alex, "haze", 27, 300);
        alex.CompleteContractDialogueChosen();
        Assert.True(world.HandoverScreen.IsOpen);
        Assert.Equal(500f, world.Inventory.CashBalance);
    }

    [Fact]
    public void HandoverScreen_DoesNotOpenForACustomerWithoutCustomerData()
    {
        var world = Host.Start();
        var finn = world.Customer("finn")!;
        finn.CurrentContract = Host.Contract(finn, "haze", 5, 100);
        finn.CompleteContractDialogueChosen();
        Assert.False(world.HandoverScreen.IsOpen);

        var alex = world.Customer("alex")!;
        alex.CurrentContract = Host.Contract(alex, "haze", 5, 100);
        alex.CompleteContractDialogueChosen();
        Assert.True(world.HandoverScreen.IsOpen);
    }

    [Fact]
    public void AddedXP_IsLogged()
    {
        var world = Host.Start(Host.Features + "DebugModeEnabled = true\n");
        world.Levels.AddXP(50);
        Assert.Contains("LevelManager: AddXP: 50", Host.Output);
        Assert.Equal(50, world.Levels.TotalXP);
    }

    [Fact]
    public void SalesPanel_ShowsTheProduct_AndFillsInThePriceOptimization()
    {
        var world = Host.Start(Host.Deals + "PriceOptimizationEnabled = true\n");
        world.Select("haze");
        var shown = Host.Screen();
        Assert.Equal("Haze", shown.ValueOf("Product:")!.Text);
        Assert.Equal("3", shown.ValueOf("Potential Customers:")!.Text);
        Assert.Equal("-0.34", shown.ValueOf("Max Spender Score:")!.Text);
        Assert.Equal("Calculating...", shown.ValueOf("Optimal Price:")!.Text);

        Host.Frames(1.5f);
        shown = Host.Screen();
        foreach (var label in new[] { "Optimal Price:", "Expected Revenue:", "Units Needed:", "No-Loss Price:", "Max Markup:" })
            Assert.NotEqual("Calculating...", shown.ValueOf(label)!.Text);
        Assert.Equal("$43.00", shown.ValueOf("No-Loss Price:")!.Text);

        world.AddPrice.onClick.Invoke();
        Host.Frames(0.3f);
        Assert.Equal("$40.00", Host.Screen().ValueOf("Base Price:")!.Text);
        Host.Frames(0.2f);
        Assert.Equal("$41.00", Host.Screen().ValueOf("Base Price:")!.Text);
    }

    [Fact]
    public void AskingPriceButtons_ChangeTheProductsPrice()
    {
        var world = Host.Start();
        world.Select("crystal");
        world.AddPrice.onClick.Invoke();
        Assert.Equal(71f, world.Products["crystal"].Price);
        world.RemovePrice.onClick.Invoke();
        world.RemovePrice.onClick.Invoke();
        Assert.Equal(69f, world.Products["crystal"].Price);
    }

    [Fact]
    public void ContactPanel_ShowsACustomer_AndNothingForOtherContacts()
    {
        var world = Host.Start();
        world.Clock.CurrentDay = EDay.Thursday;
        world.OpenApp(world.ContactsApp);
        world.ContactPanel.Open(world.Contacts["beth"]);
        var shown = Host.Screen();
        Assert.Equal("Beth Carter", shown.ValueOf("Name:")!.Text);
        Assert.Equal("Sam Reyes", shown.ValueOf("Assigned Dealer:")!.Text);
        Assert.Equal("$1980.00 (88.00% of Max Daily)", shown.ValueOf("Daily Spend Limit:")!.Text);
        Assert.Equal(["  1. Saturday", "  2. Tuesday"], shown.Where(d => d.Text.Contains(". ")).Select(d => d.Text));
        Assert.Contains(shown, d => d.Text == "Crystal - $260.00 × 3 (Appeal: 0.533)");

        world.ContactPanel.Open(world.Contacts["dana"]);
        Assert.DoesNotContain(Host.Screen(), d => d.Text.StartsWith("Contact Information"));
    }

    [Fact]
    public void PanelControls_DragCloseAndScale()
    {
        var world = Host.Start();
        world.Select("haze");
        MelonHost.RunFrame(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = new Vector2(100, 30) });
        MelonHost.RunFrame(new UnityEngine.Event { type = EventType.MouseDrag, mousePosition = new Vector2(300, 230) });
        Host.Click(300, 230);
        var header = Host.Screen().Single(d => d.Text == "Sales Information (Drag to Move)");
        Assert.Equal((220f, 220f), (header.Rect.x, header.Rect.y));

        int FontSize() => Host.Screen().Single(d => d.Text == "Product:").Style!.fontSize;
        Host.Click(220 + 420 - 60 + 10, 230);
        var scaledUp = FontSize();
        Assert.True(scaledUp > 14);
        Host.Click(220 + 420 - 90 + 10, 230);
        Assert.Equal(scaledUp - 1, FontSize());

        Host.Click(220 + 420 - 30 + 10, 230);
        Assert.DoesNotContain(Host.Screen(), d => d.Text.StartsWith("Sales Information"));
        Assert.Null(HighBaller.UI.UIHandler.SelectedProduct);
    }

    [Fact]
    public void CustomNpcModes_ChangeWhatTheModDoesForCustomNpcs()
    {
        foreach (var (mode, autoCounter, suggestion) in new[] { ("Include", true, true), ("NoAutomation", false, true), ("Exclude", false, false) })
        {
            var world = Host.Start(AutoCounter + Host.Features + $"S1APINPCHandling = {mode}\n");
            var eli = world.Customer("eli")!;
            eli.OfferContract(World.Order(world.Products["haze"], 5, 150));
            world.OpenCounteroffer(eli);
            Assert.Equal(suggestion, world.Counteroffer.PriceSelector.SelectedAmount > 150);

            world.Counteroffer.IsOpen = false;
            Host.Frames(1.5f);
            Assert.Equal(autoCounter, eli.Messages().Any(m => m.StartsWith("How about")));
        }
    }
}
