/*
 * Declares the mod's MelonLoader preferences in three categories and, separately, tells whether a
 * game NPC is a custom NPC registered through S1API. Initialize creates every entry, so it must
 * run before any entry's Value is read; Main.Log reads DebugModeEnabled on every call.
 * GetCustomNpcMode reads the private handling setting and, only when that setting is not Include,
 * finds the S1API NPC type and its fields by reflection. The reflection lookup runs once, and its
 * result is cached in static fields for all later calls. Every path that cannot decide returns
 * Include, so a missing S1API or a failed lookup leaves each NPC handled as an ordinary one.
 */
using MelonLoader;
using MelonLoader.Preferences;

namespace HighBaller;

public static class Config
{
    private static MelonPreferences_Category? _dealOptimizerCategory;
    internal static MelonPreferences_Entry<float> MinSuccessProbability;
    internal static MelonPreferences_Entry<bool> PriceOptimizationEnabled;
    internal static MelonPreferences_Entry<bool> CounterOfferDarkModeEnabled;

    private static MelonPreferences_Category? _dealOptimizerCategoryAutomation;
    internal static MelonPreferences_Entry<bool> AutoCounterOfferEnabled;
    internal static MelonPreferences_Entry<bool> AutoContractAcceptedEnabled;
    internal static MelonPreferences_Entry<DealWindow> AutoContractAcceptedWindow;
    internal static MelonPreferences_Entry<bool> AlwaysAcceptCounterOffersEnabled;
    internal static MelonPreferences_Entry<bool> IncreaseQuantityEnabled;
    internal static MelonPreferences_Entry<bool> RoundQuantityToNearest5;
    internal static MelonPreferences_Entry<bool> AutoHandoverEnabled;

    private static MelonPreferences_Category? _dealOptimizerCategoryFeatures;
    internal static MelonPreferences_Entry<bool> DelayAutoResponseDuringSave;
    internal static MelonPreferences_Entry<bool> DebugModeEnabled;
    private static MelonPreferences_Entry<S1APINPCHandling> _customNpcHandling;

    public static void Initialize()
    {
        #region Deal Optimizer

        _dealOptimizerCategory = MelonPreferences.CreateCategory("HighBaller_IL2CPP", "High Baller");

        // The ValueRange validator keeps the stored probability between 0 and 0.99, so a deal can
        // never be required to be certain to succeed; the default asks for 98 percent.
        MinSuccessProbability = _dealOptimizerCategory.CreateEntry(
            "MinSuccessProbability",
            0.98f,
            "Minimum Success Probability",
            "The minimum probability of success required for a deal [0.00, 0.99]",
            false, false, new ValueRange<float>(0f, 0.99f)
        );
        PriceOptimizationEnabled = _dealOptimizerCategory.CreateEntry(
            "PriceOptimizationEnabled",
            false,
            "Price Optimization Enabled",
            "Whether to enable price optimization"
        );
        CounterOfferDarkModeEnabled = _dealOptimizerCategory.CreateEntry(
            "CounterOfferDarkModeEnabled",
            true,
            "Counter Offer Dark Mode",
            "Whether to enable counter offer dark mode"
        );


        #region Automation

        _dealOptimizerCategoryAutomation = MelonPreferences.CreateCategory("HighBaller_IL2CPP_Automation", "High Baller Automation");
        AutoCounterOfferEnabled = _dealOptimizerCategoryAutomation.CreateEntry(
            "AutoCounterOfferEnabled",
            false,
            "Enable Auto Counter Offer",
            "Whether to enable auto counter offer"
        );
        AutoContractAcceptedEnabled = _dealOptimizerCategoryAutomation.CreateEntry(
            "AutoContractAcceptedEnabled",
            false,
            "Enable Auto Deal Scheduling",
            "Whether to enable auto deal scheduling"
        );
        // The file key is "AutoDealWindow" while the field is named AutoContractAcceptedWindow;
        // changing the key string would stop the entry from finding values already saved under the
        // old key.
        AutoContractAcceptedWindow = _dealOptimizerCategoryAutomation.CreateEntry(
            "AutoDealWindow",
            DealWindow.LateNight,
            "Auto Deal Time Window",
            "The window to auto accept deal. Current falls back to the next window once the current one is too close to its cutoff.",
            false, false, null,
            edited_value_name: "AutoContractAcceptedWindow"
        );
        AlwaysAcceptCounterOffersEnabled = _dealOptimizerCategoryAutomation.CreateEntry(
            "AlwaysAcceptCounterOffersEnabled",
            false,
            "Always Accept Counter Offers",
            "Force every customer counter-offer evaluation to succeed (regardless of price/quantity)."
        );
        IncreaseQuantityEnabled = _dealOptimizerCategoryAutomation.CreateEntry(
            "IncreaseQuantityEnabled",
            false,
            "Increase Quantity till max spend",
            "If enabled, the quantity will be increased until the max spend is reached"
        );
        RoundQuantityToNearest5 = _dealOptimizerCategoryAutomation.CreateEntry(
            "RoundQuantityToNearest5",
            false,
            "Round quantity to nearest 5",
            "If enabled, suggested/auto counter-offer quantities are rounded to the nearest multiple of 5 (minimum 5) and re-priced"
        );
        AutoHandoverEnabled = _dealOptimizerCategoryAutomation.CreateEntry(
                "AutoHandoverEnabled",
                false,
                "Enable automatic handovers",
                "Whether to enable automatic handover"
        );

        #endregion

        #endregion

        #region Features

        // Unlike the other two categories, this one is created with an identifier only and no
        // display name.
        _dealOptimizerCategoryFeatures = MelonPreferences.CreateCategory("HighBaller_IL2CPP_Features");

        DelayAutoResponseDuringSave = _dealOptimizerCategoryFeatures.CreateEntry(
                "DelayAutoResponseDuringSave",
                true,
                "Don't send auto responses during save",
                "Whether to delay auto response during save"
        );

        DebugModeEnabled = _dealOptimizerCategoryFeatures.CreateEntry(
            "DebugModeEnabled",
            false,
            "Debug Mode Enabled",
            "Enables a lot of logging in the console if needed"
        );

        // Kept private: other code reaches this setting only through GetCustomNpcMode, which also
        // decides whether the NPC counts as custom at all.
        _customNpcHandling = _dealOptimizerCategoryFeatures.CreateEntry(
            "S1APINPCHandling",
            S1APINPCHandling.Include,
            "S1API Custom NPC Handling",
            "NoAutomation allows orders but skips auto counter-offer/scheduling/handover. Exclude skips all mod features for custom NPCs.",
            edited_value_name: "CustomNPCHandling");

        #endregion
    }

    #region S1API resolution

    /// <summary>
    /// Set once the assembly scan has run, whether or not it found anything, so the scan never
    /// repeats.
    /// </summary>
    private static bool _s1APIResolved;
    private static Type? _s1APINpcType;
    private static System.Reflection.FieldInfo? _s1NpcField;
    private static System.Reflection.FieldInfo? _isCustomField;
    private static System.Reflection.FieldInfo? _allField;

    /// <summary>
    /// Example: with the setting at Exclude, an NPC whose S1API wrapper has IsCustomNPC true gets
    /// Exclude, while the same NPC with IsCustomNPC false, or with no wrapper in All, gets Include.
    /// </summary>
    public static S1APINPCHandling GetCustomNpcMode(ScheduleOne.NPCs.NPC? npc)
    {
        // Returns early with no reflection when there is no NPC or when custom NPCs are handled
        // like all others anyway.
        if (npc == null || _customNpcHandling.Value == S1APINPCHandling.Include)
            return S1APINPCHandling.Include;

        try
        {
            if (!TryResolveS1ApiMembers()) return S1APINPCHandling.Include;
            // All is a static field, so it is read with a null target; any collection type works,
            // and a value that is not enumerable becomes null and yields Include.
            var all = _allField!.GetValue(null) as System.Collections.IEnumerable;
            if (all == null) return S1APINPCHandling.Include;
            foreach (var item in all)
            {
                if (item == null) continue;
                var s1Npc = _s1NpcField!.GetValue(item) as ScheduleOne.NPCs.NPC;
                // The first wrapper that refers to this exact NPC decides the result; any later
                // wrapper for the same NPC is never checked.
                if (s1Npc == null || s1Npc != npc) continue;
                var isCustom = _isCustomField!.GetValue(item);
                // A missing or non-bool IsCustomNPC value counts as not custom.
                return (isCustom is bool flag && flag) ? _customNpcHandling.Value : S1APINPCHandling.Include;
            }
        }
        catch (Exception ex)
        {
            // Without bypassConfig, this warning only appears when debug mode is on; the method
            // still falls through to Include.
            Main.Log($"GetCustomNpcMode error: {ex.Message}", warning: true);
        }
        return S1APINPCHandling.Include;
    }

    private static bool TryResolveS1ApiMembers()
    {
        // On repeat calls it reports whether all four members were found in the first scan;
        // assemblies loaded after that first scan are not searched.
        if (_s1APIResolved) return _s1APINpcType != null && _s1NpcField != null && _isCustomField != null && _allField != null;
        // Set before the scan, so a failed lookup is not retried on later calls.
        _s1APIResolved = true;

        // Takes the type from the first loaded assembly that defines it.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            _s1APINpcType = asm.GetType("S1API.Entities.NPC");
            if (_s1APINpcType != null) break;
        }
        if (_s1APINpcType == null) return false;

        // S1NPC and IsCustomNPC must be instance fields, public or not, and All a public static
        // field; properties with these names would not be found, since only GetField is used.
        _s1NpcField = _s1APINpcType.GetField("S1NPC", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        _isCustomField = _s1APINpcType.GetField("IsCustomNPC", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        _allField = _s1APINpcType.GetField("All", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

        // bypassConfig makes this line print even with debug mode off, showing which of the three
        // fields were found.
        Main.Log($"S1API detected: NPC type={_s1APINpcType.FullName}, S1NPC={_s1NpcField != null}, IsCustomNPC={_isCustomField != null}, All={_allField != null}", bypassConfig: true);
        return _s1NpcField != null && _isCustomField != null && _allField != null;
    }

    #endregion
}
