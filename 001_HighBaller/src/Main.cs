/*
 * Acts as the MelonLoader entry point. On start it creates the UI handler, registers preferences
 * and applies the assembly's Harmony patches, and it forwards every OnGUI call to the UI handler.
 * While the scene named "Main" is active, each frame polls the open counter-offer's selected price
 * and runs the offer evaluation only when that price's text changes. Unloading any scene clears
 * the polling state, so the next visit to Main attaches again and evaluates afresh. Log gates
 * every message on the debug preference unless a caller bypasses it.
 */
using HighBaller.Core;
using HighBaller.UI;
using MelonLoader;
using ScheduleOne.DevUtilities;
using ScheduleOne.Product;
using ScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

[assembly: MelonInfo(typeof(HighBaller.Main), HighBaller.Main.MelonName, "1.0.0", "HighBaller")]

namespace HighBaller;

public class Main : MelonMod
{
    internal const string MelonName = "HighBaller (Mono)";
    internal UIHandler? UIHandler;
    private bool _listening;
    internal static bool SuppressNextPriceEval;
    /// <summary>
    /// Last price text seen on the open counter-offer screen; null means no screen is being
    /// tracked.
    /// </summary>
    private string? _lastCounterofferPriceText;

    /// <summary>
    /// Messages are dropped unless debug mode is on or bypassConfig is set. When both error and
    /// warning are passed, error wins. Without bypassConfig every message is debug-only already, so
    /// debug changes nothing.
    /// </summary>
    public static void Log(string message, bool error = false, bool warning = false, bool bypassConfig = false, bool debug = false)
    {
        if (!Config.DebugModeEnabled.Value && !bypassConfig) return;

        if (error)
        {
            Melon<Main>.Logger.Error(message);
        }
        else if (warning)
        {
            Melon<Main>.Logger.Warning(message);
        }
        else
        {
            Melon<Main>.Logger.Msg(message);
        }
    }

    public override void OnInitializeMelon()
    {
        UIHandler = new UIHandler();
        // Must run before the Log calls below, since Log reads DebugModeEnabled.Value.
        Config.Initialize();
        // Applies every Harmony patch class found in this assembly.
        HarmonyInstance.PatchAll(typeof(Main).Assembly);
        Log($"Initialized HighBaller Fixed v{Info.Version}", bypassConfig:true);
        Log($"DebugMode is {(Config.DebugModeEnabled.Value ? "enabled" : "disabled")}, logs will show if it is enabled.", bypassConfig:true);
    }


    public override void OnGUI()
    {
        UIHandler!.OnGUI();
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        if (sceneName != "Main")
        {
            return;
        }

        try
        {
            ProductManager[] productManagers = Object.FindObjectsOfType<ProductManager>();
            if (productManagers != null && productManagers.Length > 0)
            {
                // Only the first ProductManager found is logged.
                ProductManager productManager = productManagers[0];
                Log($"ProductManager: {productManager}");
            }
            else
            {
                Log("No ProductManager found in scene.", warning: true);
            }
        }
        catch (Exception ex)
        {
            // bypassConfig makes this error appear even with debug mode off.
            Log($"Error finding ProductManager: {ex.Message}", bypassConfig: true);
        }
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        // Runs for any scene, so polling must attach again once Main is loaded next time.
        _listening = false;
        _lastCounterofferPriceText = null;
    }

    public override void OnUpdate()
    {
        Scene scene = SceneManager.GetActiveScene();
        bool main = scene.name == "Main";
        MessagesApp? messagesApp = PlayerSingleton<MessagesApp>.Instance;

        // Finish deferred attach while in Main.
        if (main && !_listening && messagesApp != null)
        {
            // Subscribe only sets the flag once the counter-offer UI exists; until then this is
            // retried every frame.
            Subscribe();
        }

        if (main && messagesApp != null
            && messagesApp.CounterofferInterface != null
            && messagesApp.CounterofferInterface.PriceSelector != null
            && messagesApp.CounterofferInterface.IsOpen)
        {
            // Uses the invariant culture so that the same amount always gives the same text
            // whatever the system locale.
            string currentPriceText = messagesApp.CounterofferInterface.PriceSelector.SelectedAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (string.Equals(_lastCounterofferPriceText, currentPriceText, StringComparison.Ordinal))
            {
                // An unchanged price ends the frame here, so the evaluation runs once per distinct
                // price rather than every frame.
                return;
            }
            _lastCounterofferPriceText = currentPriceText;
            OfferEvaluator.OfferPriceChangeCheckWithLog();
        }
        else
        {
            // Clearing the text when the screen is closed makes a reopened screen evaluate again,
            // even at the same price.
            _lastCounterofferPriceText = null;
        }
    }

    /// <summary>
    /// No event listener is attached here; it only checks that the price selector exists and turns
    /// on the polling in OnUpdate.
    /// </summary>
    private void Subscribe()
    {
        MessagesApp? app = PlayerSingleton<MessagesApp>.Instance;
        if (app == null || app.CounterofferInterface == null || app.CounterofferInterface.PriceSelector == null)
        {
            Log("Listener attachment skipped because the counter-offer UI is not ready.", warning: true);
            return;
        }
        Log("Counter-offer polling initialized");
        _listening = true;
    }
}
