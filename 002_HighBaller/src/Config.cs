/*
 * Registers the mod's MelonLoader preferences in three categories and exposes each entry as a
 * static field that the rest of the mod reads through Value. Initialize must run before any entry
 * is read; Main.Log reads DebugModeEnabled, so even logging depends on it. GetCustomNpcMode
 * decides whether an NPC counts as a custom S1API NPC and, if so, returns the configured handling
 * mode. It finds the S1API members by reflection once and caches the result in the static fields
 * below, so later calls only scan the S1API NPC list.
 */
using MelonLoader;

namespace HighBaller;

public static class Config
{
    /// <summary>
    /// Category for the core deal settings; the automation and feature entries live in their own
    /// categories below.
    /// </summary>
    private static MelonPreferences_Category _dealOptimizerCategory;
    internal static MelonPreferences_Entry<float> MinSuccessProbability;
    internal static MelonPreferences_Entry<bool> PriceOptimizationEnabled;
    internal static MelonPreferences_Entry<bool> CounterOfferDarkModeEnabled;

    private static MelonPreferences_Category _dealOptimizerCategoryAutomation;
    internal static MelonPreferences_Entry<bool> AutoCounterOfferEnabled;
    internal static MelonPreferences_Entry<bool> AutoContractAcceptedEnabled;
    internal static MelonPreferences_Entry<DealWindow> AutoContractAcceptedWindow;
    internal static MelonPreferences_Entry<bool> IncreaseQuantityEnabled;
    internal static MelonPreferences_Entry<bool> RoundQuantityToNearest5;
    internal static MelonPreferences_Entry<bool> AutoHandoverEnabled;

    // Always count a counter-offer as accepted. Default OFF.
    internal static MelonPreferences_Entry<bool> AlwaysAcceptCounterOffersEnabled;

    private static MelonPreferences_Category _dealOptimizerCategoryFeatures;
    internal static MelonPreferences_Entry<bool> DelayAutoResponseDuringSave;
    internal static MelonPreferences_Entry<bool> DebugModeEnabled;

    /// <summary>
    /// Kept private: other code sees this setting only through GetCustomNpcMode, which applies it
    /// per NPC.
    /// </summary>
    private static MelonPreferences_Entry<S1APINPCHandling> _customNpcHandling;

    /// <summary>
    /// Set on the first resolve attempt whether or not S1API was found, so the assembly scan runs
    /// at most once per session.
    /// </summary>
    private static bool _s1APIResolved;
    private static System.Type _s1APINpcType;
    private static System.Reflection.FieldInfo _s1NpcField;
    private static System.Reflection.FieldInfo _isCustomField;
    private static System.Reflection.FieldInfo _allField;

    public static void Initialize()
    {
        _dealOptimizerCategory = MelonPreferences.CreateCategory("HighBaller_IL2CPP", "High Baller");
        // The ValueRange validator keeps the stored value within 0 to 0.99, matching the range in
        // the description.
        MinSuccessProbability = _dealOptimizerCategory.CreateEntry(nameof(MinSuccessProbability), 0.98f,
            "Minimum Success Probability", "The minimum probability of success required for a deal [0.00, 0.99]",
            validator: new MelonLoader.Preferences.ValueRange<float>(0f, 0.99f));
        PriceOptimizationEnabled = _dealOptimizerCategory.CreateEntry(nameof(PriceOptimizationEnabled), false,
            "Price Optimization Enabled", "Whether to enable price optimization");
        CounterOfferDarkModeEnabled = _dealOptimizerCategory.CreateEntry(nameof(CounterOfferDarkModeEnabled), true,
            "Counter Offer Dark Mode", "Whether to enable counter offer dark mode");
        _dealOptimizerCategoryAutomation = MelonPreferences.CreateCategory("HighBaller_IL2CPP_Automation", "High Baller Automation");
        AutoCounterOfferEnabled = _dealOptimizerCategoryAutomation.CreateEntry(nameof(AutoCounterOfferEnabled), false,
            "Enable Auto Counter Offer", "Whether to enable auto counter offer");
        AutoContractAcceptedEnabled = _dealOptimizerCategoryAutomation.CreateEntry(nameof(AutoContractAcceptedEnabled), false,
            "Enable Auto Deal Scheduling", "Whether to enable auto deal scheduling");
        // The stored identifier is "AutoDealWindow" rather than the field name. The arguments
        // after the description are: not hidden, save the default, no validator, and
        // "AutoContractAcceptedWindow" as a second identifier that MelonLoader also checks when
        // loading.
        AutoContractAcceptedWindow = _dealOptimizerCategoryAutomation.CreateEntry("AutoDealWindow", DealWindow.LateNight,
            "Auto Deal Time Window", "The window to auto accept deal. Current falls back to the next window once the current one is too close to its cutoff.", false, false, null, "AutoContractAcceptedWindow");
        AlwaysAcceptCounterOffersEnabled = _dealOptimizerCategoryAutomation.CreateEntry(nameof(AlwaysAcceptCounterOffersEnabled), false,
            "Always Accept Counter Offers", "Force every customer counter-offer evaluation to succeed (regardless of price/quantity).");
        IncreaseQuantityEnabled = _dealOptimizerCategoryAutomation.CreateEntry(nameof(IncreaseQuantityEnabled), false,
            "Increase Quantity till max spend", "If enabled, the quantity will be increased until the max spend is reached");
        RoundQuantityToNearest5 = _dealOptimizerCategoryAutomation.CreateEntry(nameof(RoundQuantityToNearest5), false,
            "Round quantity to nearest 5", "If enabled, suggested/auto counter-offer quantities are rounded to the nearest multiple of 5 (minimum 5) and re-priced");
        AutoHandoverEnabled = _dealOptimizerCategoryAutomation.CreateEntry(nameof(AutoHandoverEnabled), false,
            "Enable automatic handovers", "Whether to enable automatic handover");
        // Created with no display name, unlike the two categories above.
        _dealOptimizerCategoryFeatures = MelonPreferences.CreateCategory("HighBaller_IL2CPP_Features");
        DelayAutoResponseDuringSave = _dealOptimizerCategoryFeatures.CreateEntry(nameof(DelayAutoResponseDuringSave), true,
            "Don't send auto responses during save", "Whether to delay auto response during save");
        DebugModeEnabled = _dealOptimizerCategoryFeatures.CreateEntry(nameof(DebugModeEnabled), false,
            "Debug Mode Enabled", "Enables a lot of logging in the console if needed");
        // The identifier comes from nameof, so it is "S1APINPCHandling"; "CustomNPCHandling" is
        // given as the second identifier.
        _customNpcHandling = _dealOptimizerCategoryFeatures.CreateEntry(nameof(S1APINPCHandling), S1APINPCHandling.Include,
            "S1API Custom NPC Handling", "NoAutomation allows orders but skips auto counter-offer/scheduling/handover. Exclude skips all mod features for custom NPCs.", false, false, null, "CustomNPCHandling");
    }

    // S1API detection via reflection - nothing is hard-referenced, so HighBaller has
    // no dependency on S1API.dll.
    public static S1APINPCHandling GetCustomNpcMode(Il2CppScheduleOne.NPCs.NPC npc)
    {
        // A null NPC or the Include setting returns at once, so no reflection or S1API scan
        // happens unless the setting is changed.
        if (npc == null || _customNpcHandling.Value == S1APINPCHandling.Include)
            return S1APINPCHandling.Include;
        try
        {
            if (!TryResolveS1ApiMembers()) return S1APINPCHandling.Include;
            // All is a static field, so it is read with a null target; if it is null or not
            // enumerable, the NPC is treated as Include.
            if (_allField.GetValue(null) is not System.Collections.IEnumerable all) return S1APINPCHandling.Include;
            foreach (var api in all)
            {
                if (api == null) continue;
                var s1Npc = _s1NpcField.GetValue(api) as Il2CppScheduleOne.NPCs.NPC;
                // Linear scan; the first wrapper whose S1NPC equals the given game NPC decides the
                // result, and wrappers with a null S1NPC are skipped.
                if (s1Npc == null || s1Npc != npc) continue;
                var isCustom = _isCustomField.GetValue(api);
                // Only a boxed true counts as custom; a false, null or non-bool value yields
                // Include even when the NPC matched.
                return isCustom is true ? _customNpcHandling.Value : S1APINPCHandling.Include;
            }
        }
        catch (System.Exception e)
        {
            // A failed lookup is only visible in debug mode, because Log drops warnings otherwise.
            // It falls through to Include.
            Main.Log($"GetCustomNpcMode error: {e.Message}", warning: true);
        }
        return S1APINPCHandling.Include;
    }

    /// <summary>
    /// Returns true only when the S1API NPC type and all three fields were found; the outcome of
    /// the first call is reused on every later call.
    /// </summary>
    private static bool TryResolveS1ApiMembers()
    {
        if (_s1APIResolved)
            return _s1APINpcType != null && _s1NpcField != null && _isCustomField != null && _allField != null;
        _s1APIResolved = true;
        // Stops at the first loaded assembly that defines the type. If S1API is not loaded yet at
        // the first call, the cached false stays for the session.
        foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            _s1APINpcType = asm.GetType("S1API.Entities.NPC");
            if (_s1APINpcType != null) break;
        }
        if (_s1APINpcType == null) return false;
        const System.Reflection.BindingFlags instFlags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        // The instance lookup includes non-public members, but the static All field must be public
        // to be found.
        const System.Reflection.BindingFlags statFlags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static;
        _s1NpcField = _s1APINpcType.GetField("S1NPC", instFlags);
        _isCustomField = _s1APINpcType.GetField("IsCustomNPC", instFlags);
        _allField = _s1APINpcType.GetField("All", statFlags);
        // Uses bypassConfig, so this one-time detection line appears even with debug mode off.
        Main.Log($"S1API detected: NPC type={_s1APINpcType.FullName}, S1NPC={_s1NpcField != null}, IsCustomNPC={_isCustomField != null}, All={_allField != null}", bypassConfig: true);
        return _s1NpcField != null && _isCustomField != null && _allField != null;
    }
}
