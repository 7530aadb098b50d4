// The host example: builds the small world, loads HighBaller through the MelonLoader stand-in and plays
// the player's actions read from standard input, one a line, printing what the game shows.
using System.Globalization;
using MelonLoader;
using UnityEngine;

var world = World.Start();
var inventory = world.DescribeInventory();
Console.WriteLine($"Inventory: {inventory}");

string? line;
while ((line = Console.ReadLine()) != null)
{
    // Everything after '#' is a comment, and blank or comment-only lines are skipped without
    // running a frame, so "offer alex haze 3 120 # cheap" plays as "offer alex haze 3 120".
    var text = line.Split('#')[0].Trim();
    if (text.Length == 0) continue;
    Console.WriteLine($"> {text}");
    try
    {
        // The action name is a[0]; repeated spaces are dropped, so "wait  2" still has two parts.
        Play(text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
    catch (FormatException e)
    {
        Console.WriteLine($"  {e.Message}");
    }
    // One frame runs after every line, even a failed action, so per-frame mod code sees the new
    // state before the inventory is compared and printed.
    MelonHost.RunFrame();
    if (world.DescribeInventory() != inventory)
        Console.WriteLine($"Inventory: {inventory = world.DescribeInventory()}");
}

void Play(string[] a)
{
    // Each case is guarded by its argument count; a name whose guard fails falls through to
    // default and is reported like an unknown action.
    switch (a[0])
    {
        case "offer" when a.Length == 5:
            // Quantity is parsed as a float and truncated by the cast, so "2.9" orders 2.
            Customer(a[1]).OfferContract(World.Order(Product(a[2]), (int)Number(a[3]), Number(a[4])));
            break;
        case "accept" when a.Length == 2:
            Customer(a[1]).AcceptContractClicked();
            break;
        case "counter" when a.Length == 2:
            if (!world.OpenCounteroffer(Customer(a[1]))) throw new FormatException($"{a[1]} has no open order");
            Console.WriteLine($"  Counter-offer screen: {Describe()}");
            break;
        case "qty" or "price" or "product" when a.Length == 2:
            if (!world.Counteroffer.IsOpen) throw new FormatException("the counter-offer screen is not open");
            // qty and price change the screen by a delta, not to a value: "qty -1" lowers the
            // quantity by one but never below 1, and "price -500" never drops the price below 0.
            if (a[0] == "qty") world.Counteroffer.ChangeQuantity(Number(a[1]));
            else if (a[0] == "price") world.Counteroffer.PriceSelector.ChangeAmount(Number(a[1]));
            else world.Counteroffer.SetProduct(Product(a[1]));
            Console.WriteLine($"  Counter-offer screen: {Describe()}");
            break;
        // send takes no count check and only matches while the counter-offer screen is open;
        // otherwise default throws.
        case "send" when world.Counteroffer.IsOpen:
            world.Counteroffer.Send();
            break;
        case "complete" when a.Length == 2:
            var buyer = Customer(a[1]);
            if (buyer.CurrentContract == null) throw new FormatException($"{a[1]} has no deal to complete");
            buyer.CompleteContractDialogueChosen();
            break;
        case "select" when a.Length == 2:
            world.OpenApp(world.ProductsApp);
            // The Products app is opened first, then a fresh ProductEntry wrapping the definition
            // is selected, which also sets the detail panel's active product.
            world.ProductsApp.SelectProduct(new ProductEntry { Definition = Product(a[1]) });
            break;
        case "askprice" when a.Length == 2 && a[1] is "+" or "-":
            // askprice needs a prior select; the asking price changes only through whatever
            // listeners the Add or Remove button holds, and the next line prints the result.
            var selected = world.ProductsApp.SelectedEntry?.Definition ?? throw new FormatException("no product selected");
            (a[1] == "+" ? world.AddPrice : world.RemovePrice).onClick.Invoke();
            Console.WriteLine($"  {selected.Name} asking price: ${selected.Price:F0}");
            break;
        case "contact" when a.Length == 2:
            world.OpenApp(world.ContactsApp);
            world.ContactPanel.Open(world.Contacts.TryGetValue(a[1], out var npc) ? npc : throw new FormatException($"unknown contact: {a[1]}"));
            break;
        case "xp" when a.Length == 2:
            world.Levels.AddXP((int)Number(a[1]));
            break;
        case "time" when a.Length == 2:
            world.Clock.CurrentTime = (int)Number(a[1]);
            break;
        case "save" when a.Length == 2:
            // IsSaving stays true across every frame of the wait, so frame code sees a save in
            // progress for that many seconds.
            world.Saving.IsSaving = true;
            Console.WriteLine("  Saving...");
            MelonHost.RunSeconds(Number(a[1]));
            world.Saving.IsSaving = false;
            Console.WriteLine("  Saved.");
            break;
        case "wait" when a.Length == 2:
            MelonHost.RunSeconds(Number(a[1]));
            break;
        case "mouse" when a.Length == 4 && a[1] is "down" or "drag" or "up":
            var type = a[1] == "down" ? EventType.MouseDown : a[1] == "drag" ? EventType.MouseDrag : EventType.MouseUp;
            // Exactly one frame runs with this event, at the given screen coordinates.
            MelonHost.RunFrame(new Event { type = type, mousePosition = new Vector2(Number(a[2]), Number(a[3])) });
            break;
        case "screen" when a.Length == 1:
            MelonHost.RunFrame();
            // A frame is drawn first so the listing reflects the latest state; newlines become " /
            // " to keep one element per line.
            foreach (var drawn in GUI.Drawn)
                Console.WriteLine($"  {drawn.Kind,-6} {drawn.Rect,-22} {drawn.Style?.fontSize,2} {drawn.Text.Replace("\n", " / ")}");
            break;
        default:
            throw new FormatException($"unknown action or wrong arguments: {string.Join(' ', a)}");
    }
}

string Describe() =>
    $"{world.Counteroffer.quantity}x {world.Counteroffer.selectedProduct?.Name} for ${world.Counteroffer.PriceSelector.SelectedAmount:F0}";

Customer Customer(string name) => world.Customer(name) ?? throw new FormatException($"unknown customer: {name}");

ProductDefinition Product(string id) =>
    world.Products.TryGetValue(id, out var p) ? p : throw new FormatException($"unknown product: {id}");

float Number(string s) =>
    float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : throw new FormatException($"not a number: {s}");
