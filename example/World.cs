// The host example's small world for the "Main" scene: what the game would have loaded. Shared by the
// example program and the tests; it builds game objects and loads the mod, and holds no mod logic.
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class World
{
    /// <summary>
    /// Keys ignore case, so "Haze" and "haze" find the same product.
    /// </summary>
    public readonly Dictionary<string, ProductDefinition> Products = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Contacts are keyed by first name only, again ignoring case.
    /// </summary>
    public readonly Dictionary<string, NPC> Contacts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These null! fields are all set by Build, which Start calls before handing the world out.
    /// </summary>
    public TimeManager Clock = null!;
    public SaveManager Saving = null!;
    public PlayerInventory Inventory = null!;
    public LevelManager Levels = null!;
    public HandoverScreenContractMode HandoverScreen = null!;
    public Phone Phone = null!;
    public HomeScreen Home = null!;
    public MessagesApp Messages = null!;
    public ContactsApp ContactsApp = null!;
    public ContactsDetailPanel ContactPanel = null!;
    public ProductManagerApp ProductsApp = null!;
    public Button AddPrice = null!, RemovePrice = null!;

    public CounterofferInterface Counteroffer => Messages.CounterofferInterface;

    /// <summary>
    /// Null both for an unknown name and for a contact whose object has no Customer component.
    /// </summary>
    public Customer? Customer(string name) => Contacts.TryGetValue(name, out var npc) ? npc.GetComponent<Customer>() : null;

    /// <summary>
    /// Unloads what ran before, writes the preferences file when text is given, builds the world,
    /// loads the mod from HighBaller.dll and loads the "Main" scene.
    /// </summary>
    public static World Start(string? preferences = null)
    {
        // Earlier mods, the active scene and the custom NPC list are cleared first, so repeated
        // Start calls (as the tests make) each begin from nothing.
        MelonHost.UnloadAll();
        SceneManager.UnloadActiveScene();
        S1API.Entities.NPC.All.Clear();
        if (preferences != null)
        {
            // The folder is created first so writing the preferences file cannot fail on a missing
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(MelonPreferences.FilePath))!);
            File.WriteAllText(MelonPreferences.FilePath, preferences);
        }

        var world = new World();
        // The world is built before the mod loads and the scene loads, so the mod can find these
        // objects when "Main" loads; one frame then runs before returning.
        world.Build();
        MelonHost.LoadMod(Assembly.Load("HighBaller"));
        SceneManager.LoadScene("Main");
        MelonHost.RunFrame();
        return world;
    }

    /// <summary>
    /// Every component gets its own new GameObject, optionally placed under a parent transform.
    /// </summary>
    private static T Add<T>(string name, Transform? parent = null) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        return go.AddComponent<T>();
    }

    private void Build()
    {
        var manager = Add<ProductManager>("ProductManager");
        // Each tuple is ID, display name, asking price and market value; the display name is also
        // used as the Unity object name.
        foreach (var (id, name, price, market) in new[] { ("haze", "Haze", 40f, 35f), ("crystal", "Crystal", 70f, 60f), ("powder", "Powder", 120f, 100f) })
        {
            var product = ScriptableObject.CreateInstance<ProductDefinition>();
            (product.ID, product.Name, product.name, product.Price, product.MarketValue) = (id, name, name, price, market);
            Products[id] = product;
            manager.listedProducts.Add(product);
        }

        // Arguments are standard, min and max weekly spend, relation (0 to 5), addiction, order
        // days and enjoyment of haze, crystal and powder. Relation 3 normalizes to 0.6, so this
        // customer accepts counter-offers up to Lerp(300, 800, 0.6) = $500 in total.
        AddCustomer("Alex", "Moreno", ECustomerStandard.Low, 300, 800, 3f, 0.4f, [EDay.Monday, EDay.Wednesday, EDay.Friday], (0.6f, 0.2f, -0.3f));
        var beth = AddCustomer("Beth", "Carter", ECustomerStandard.High, 600, 1500, 4f, 0.1f, [EDay.Tuesday, EDay.Saturday], (-0.2f, 0.7f, 0.4f));
        // The assigned dealer is a Dealer component on its own object, with names set separately.
        beth.AssignedDealer = Add<Dealer>("Sam Reyes");
        (beth.AssignedDealer.FirstName, beth.AssignedDealer.LastName) = ("Sam", "Reyes");
        AddCustomer("Chris", "Novak", ECustomerStandard.Moderate, 200, 500, 1.5f, 0f, [EDay.Sunday], (0.3f, 0f, 0.8f));
        // A plain contact without a Customer component, so Customer() returns null for it.
        AddNpc("Dana", "Fields");
        var eli = AddCustomer("Eli", "Park", ECustomerStandard.Low, 250, 600, 2f, 0.2f, [EDay.Thursday], (0.5f, 0.1f, 0f));
        // This customer has no CustomerData, so EvaluateCounteroffer rejects every counter-offer
        // it gets.
        var finn = AddNpc("Finn", "Gray").gameObject.AddComponent<Customer>();
        // The last two customers are also registered in S1API's NPC list and marked as custom
        // NPCs.
        foreach (var custom in new[] { eli, finn })
            S1API.Entities.NPC.All.Add(new S1API.Entities.NPC { S1NPC = custom.NPC, IsCustomNPC = true });

        Clock = Add<TimeManager>("TimeManager");
        // Time is hhmm, so 1000 is 10:00.
        Clock.CurrentTime = 1000;
        Saving = Add<SaveManager>("SaveManager");
        Levels = Add<LevelManager>("LevelManager");
        HandoverScreen = Add<HandoverScreenContractMode>("HandoverScreen");

        var player = Add<Player>("Player");
        Inventory = player.gameObject.AddComponent<PlayerInventory>();
        // A jar holds 5 units and a baggie 1; stock counts packages, so 4 jars of haze are 20
        // units.
        var jar = Packaging("jar", 5);
        var baggie = Packaging("baggie", 1);
        AddStock("haze", jar, 4, EQuality.Standard);
        AddStock("haze", baggie, 6, EQuality.Standard);
        AddStock("crystal", jar, 3, EQuality.Premium);
        AddStock("crystal", baggie, 5, EQuality.Fair);
        AddStock("powder", jar, 2, EQuality.Standard);

        Phone = Add<Phone>("Phone");
        Home = Add<HomeScreen>("HomeScreen", Phone.transform);
        Messages = Add<MessagesApp>("Messages", Phone.transform);
        Messages.CounterofferInterface = Add<CounterofferInterface>("Counteroffer", Messages.transform);
        Messages.CounterofferInterface.PriceSelector = Add<AmountSelector>("PriceSelector", Messages.CounterofferInterface.transform);
        ContactsApp = Add<ContactsApp>("Contacts", Phone.transform);
        ContactPanel = Add<ContactsDetailPanel>("DetailPanel", ContactsApp.transform);
        ProductsApp = Add<ProductManagerApp>("Products", Phone.transform);
        var detail = Add<ProductAppDetailPanel>("DetailPanel", ProductsApp.transform);
        // These two carry only a Transform, so they are created directly rather than through Add;
        // the buttons end up under DetailPanel, AskingPrice, Buttons.
        var buttons = new GameObject("Buttons").transform;
        var askingPrice = new GameObject("AskingPrice").transform;
        askingPrice.SetParent(detail.transform);
        buttons.SetParent(askingPrice);
        AddPrice = Add<Button>("Add", buttons);
        RemovePrice = Add<Button>("Remove", buttons);
    }

    private NPC AddNpc(string first, string last)
    {
        var npc = Add<NPC>($"{first} {last}");
        (npc.ID, npc.FirstName, npc.LastName) = (first.ToLowerInvariant(), first, last);
        // The conversation is named by full name, which prefixes every message it prints.
        npc.MSGConversation = new MSGConversation(npc.FullName);
        Contacts[first] = npc;
        return npc;
    }

    private Customer AddCustomer(string first, string last, ECustomerStandard standard, float minSpend, float maxSpend,
        float relation, float addiction, EDay[] orderDays, (float haze, float crystal, float powder) liking)
    {
        var npc = AddNpc(first, last);
        npc.RelationData.RelationDelta = relation;
        var customer = npc.gameObject.AddComponent<Customer>();
        var data = ScriptableObject.CreateInstance<CustomerData>();
        (data.name, data.Standards, data.MinWeeklySpend, data.MaxWeeklySpend) = (npc.FullName, standard, minSpend, maxSpend);
        data.PreferredOrderDays.AddRange(orderDays);
        (customer.customerData, customer.CurrentAddiction) = (data, addiction);
        (customer.ProductEnjoyment["haze"], customer.ProductEnjoyment["crystal"], customer.ProductEnjoyment["powder"]) = liking;
        return customer;
    }

    private static PackagingDefinition Packaging(string id, int units)
    {
        var packaging = ScriptableObject.CreateInstance<PackagingDefinition>();
        (packaging.ID, packaging.Name, packaging.Quantity) = (id, id, units);
        return packaging;
    }

    private void AddStock(string productId, PackagingDefinition packaging, int packages, EQuality quality)
    {
        var slot = new ItemSlot();
        // Quantity here is the number of packages; units per package come from the packaging.
        slot.SetStoredItem(new ProductItemInstance { Definition = Products[productId], packaging = packaging, Quantity = packages, Quality = quality });
        Inventory.slots.Add(slot);
    }

    /// <summary>An order as a customer texts it.</summary>
    public static ContractInfo Order(ProductDefinition product, int quantity, float payment) => new()
    {
        Payment = payment,
        Products = new ProductList { entries = [new ProductList.Entry { ProductID = product.ID, Quantity = quantity }] }
    };

    /// <summary>The player taps counter-offer on the customer's open order; false without one.</summary>
    public bool OpenCounteroffer(Customer customer)
    {
        var offer = customer.OfferedContractInfo;
        // Without an open order nothing is opened and the caller gets false.
        if (offer == null) return false;
        var entry = offer.Products.entries[0];
        OpenApp(Messages);
        Messages.currentConversation = customer.NPC.MSGConversation;
        // The product is found by ID among loaded definitions; the customer's SendCounteroffer is
        // passed as the callback, so Send on the screen routes to the customer's evaluation.
        Counteroffer.Open(Registry.GetItem<ProductDefinition>(entry.ProductID)!, entry.Quantity, offer.Payment,
            customer.NPC.MSGConversation!, customer.SendCounteroffer);
        return true;
    }

    /// <summary>Opens the phone on one app, as tapping its icon does.</summary>
    public void OpenApp(MonoBehaviour app)
    {
        (Phone.IsOpen, Home.isOpen) = (true, false);
        // Exactly one app is marked open; an argument that is none of the three leaves all three
        // closed with the phone open.
        Messages.isOpen = app == Messages;
        ContactsApp.isOpen = app == ContactsApp;
        ProductsApp.isOpen = app == ProductsApp;
    }

    /// <summary>
    /// Empty slots are skipped; a slot reads like "4 jar haze (Standard)", and cash is shown
    /// without decimals.
    /// </summary>
    public string DescribeInventory() => string.Join(", ", Inventory.slots.Where(s => s.ItemInstance != null).Select(s =>
    {
        var item = (ProductItemInstance)s.ItemInstance!;
        return $"{item.Quantity} {item.packaging!.ID} {item.Definition.ID} ({item.Quality})";
    })) + $"; cash ${Inventory.CashBalance:F0}";
}
