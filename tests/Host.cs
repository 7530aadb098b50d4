// Test helpers: start the world and the mod with given preferences, run frames, and read what the
// game shows (the drawn IMGUI frame, the conversation, the mod's console output).
using MelonLoader;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public const string Deals = "[HighBaller_IL2CPP]\n";
    public const string Automation = "[HighBaller_IL2CPP_Automation]\n";
    public const string Features = "[HighBaller_IL2CPP_Features]\n";
    private static StringWriter _output = new();

    public static World Start(string preferences = "")
    {
        _output = new StringWriter();
        Console.SetOut(_output);
        return World.Start(preferences);
    }

    public static string Output => _output.ToString();

    public static void Frames(float seconds) => MelonHost.RunSeconds(seconds);

    public static List<GUIDrawn> Screen()
    {
        MelonHost.RunFrame();
        return GUI.Drawn.ToList();
    }

    /// <summary>The value drawn beside a panel label, or null when the label or its value is not drawn.</summary>
    public static GUIDrawn? ValueOf(this List<GUIDrawn> drawn, string label)
    {
        var l = drawn.Find(d => d.Text == label);
        return l == null ? null : drawn.Find(d => d.Rect.y == l.Rect.y && d.Rect.x > l.Rect.x && d.Kind == "label");
    }

    public static string CounterofferText(this World world) =>
        Screen().Single(d => d.Text.StartsWith("Success chance")).Text;

    public static List<string> Messages(this Customer customer) =>
        customer.NPC.MSGConversation!.messageHistory.Select(m => m.text).ToList();

    public static Contract Contract(Customer customer, string productId, int quantity, float payment) => new()
    {
        Customer = customer.gameObject, Payment = payment,
        ProductList = new ProductList { entries = [new ProductList.Entry { ProductID = productId, Quantity = quantity }] }
    };

    public static void Select(this World world, string productId)
    {
        world.OpenApp(world.ProductsApp);
        world.ProductsApp.SelectProduct(new ProductEntry { Definition = world.Products[productId] });
    }

    public static void Click(float x, float y) =>
        MelonHost.RunFrame(new UnityEngine.Event { type = EventType.MouseUp, mousePosition = new Vector2(x, y) });
}
