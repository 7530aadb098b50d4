/*
 * Mod entry point for MelonLoader. On start it creates the UI handler, registers the preferences
 * and applies every Harmony patch in the assembly. Each frame, while the "Main" scene is active,
 * it polls the counter-offer price selector. When the selected amount's text differs from the last
 * value seen, it calls OfferEvaluator.OfferPriceChangeCheckWithLog, so each distinct price
 * triggers one evaluation. IMGUI drawing is forwarded to UIHandler.
 */
using MelonLoader;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine.SceneManagement;
using HighBaller.Core;
using System.Globalization;
using HighBaller.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using UnityEngine;

[assembly: MelonInfo(typeof(HighBaller.Main), HighBaller.Main.MelonName, "1.0.0", "HighBaller")]

namespace HighBaller;

public class Main : MelonMod
{
    internal const string MelonName = "HighBaller";
    internal static bool SuppressNextPriceEval;
    /// <summary>
    /// Last price text seen while the counter-offer UI was open; null forces the next open UI to
    /// trigger an evaluation.
    /// </summary>
    private string _lastCounterofferPriceText;

    /// <summary>
    /// Only gates calls to Subscribe and its log line; the polling in OnUpdate does not check it.
    /// </summary>
    private bool _listening;
    internal UIHandler UIHandler;

    /// <summary>
    /// Output is silent unless debug mode is on or bypassConfig is set. If both error and warning
    /// are set, error wins. Without bypassConfig every message is debug-only already, so debugOnly
    /// changes nothing.
    /// </summary>
    public static void Log(string message, bool error = false, bool warning = false, bool bypassConfig = false, bool debugOnly = false)
    {
        if (!Config.DebugModeEnabled.Value && !bypassConfig)
            return;
        if (error)
            Melon<Main>.Logger.Error(message);
        else if (warning)
            Melon<Main>.Logger.Warning(message);
        else
            Melon<Main>.Logger.Msg(message);
    }

    public override void OnInitializeMelon()
    {
        UIHandler = new UIHandler();
        // Must run before any Log call, because Log reads Config.DebugModeEnabled.Value.
        Config.Initialize();
        HarmonyInstance.PatchAll(typeof(Main).Assembly);
        Log(
            $"Initialized HighBaller Fixed v{Info.Version}",
            bypassConfig: true);
        Log($"DebugMode is {(Config.DebugModeEnabled.Value ? "enabled" : "disabled")}, logs will show if it is enabled.", bypassConfig: true);
    }

    public override void OnGUI()
    {
        UIHandler.OnGUI();
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Only the gameplay scene, named "Main", holds a ProductManager worth reporting.
        if (sceneName != "Main") return;

        try
        {
            // Try to find ProductManager in the scene
            var productManagers = UnityEngine.Object.FindObjectsOfType<ProductManager>();
            // Diagnostic only: the first ProductManager found is logged and nothing is stored.
            if (productManagers is { Length: > 0 })
            {
                var productManager = productManagers[0];
                Log($"ProductManager: {productManager}");
            }
            else
            {
                Log("No ProductManager found in scene.", warning: true);
            }
        }
        catch (System.Exception e)
        {
            Log($"Error finding ProductManager: {e.Message}", bypassConfig: true);
        }
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        if (_listening)
            _listening = false;
        // Clearing the cached text means the first price seen after a reload always triggers an
        // evaluation.
        _lastCounterofferPriceText = null;
    }

    public override void OnUpdate()
    {
        var currentScene = SceneManager.GetActiveScene();
        var isMainScene = currentScene.name == "Main";
        var messagesApp = PlayerSingleton<MessagesApp>.Instance;

        // Subscribe is retried every frame until the counter-offer UI exists and it sets
        // _listening.
        if (isMainScene && !_listening && messagesApp != null)
            Subscribe();

        if (!isMainScene || messagesApp == null
            || messagesApp.CounterofferInterface == null
            || messagesApp.CounterofferInterface.PriceSelector == null
            || !messagesApp.CounterofferInterface.IsOpen)
        {
            // Resetting while the UI is closed or missing means that reopening it at the same
            // price still triggers a check.
            _lastCounterofferPriceText = null;
            return;
        }

        // Invariant culture keeps the comparison independent of locale; for example, 12.5 always
        // becomes "12.5".
        var priceText = messagesApp.CounterofferInterface.PriceSelector.SelectedAmount
            .ToString(CultureInfo.InvariantCulture);
        // An unchanged value skips the evaluation, so holding a price does not re-run the check
        // every frame.
        if (string.Equals(_lastCounterofferPriceText, priceText, System.StringComparison.Ordinal))
            return;
        _lastCounterofferPriceText = priceText;
        OfferEvaluator.OfferPriceChangeCheckWithLog();
    }

    private void Subscribe()
    {
        // Only latch _listening once the counter-offer UI is ready.
        var messagesApp = PlayerSingleton<MessagesApp>.Instance;
        if (messagesApp == null
            || messagesApp.CounterofferInterface == null
            || messagesApp.CounterofferInterface.PriceSelector == null)
        {
            Log("Listener attachment skipped because the counter-offer UI is not ready.", warning: true);
            return;
        }

        Log("Counter-offer polling initialized");
        // Latches only after the null checks above pass, so a missing UI leaves _listening false
        // and Subscribe is called again next frame.
        _listening = true;
    }
}
