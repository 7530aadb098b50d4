namespace HighBaller;

/// <summary>
/// What the mod does for S1API custom NPCs. Callers compare the numeric order: NoAutomation and
/// above skip the automation, Exclude skips every feature.
/// </summary>
public enum S1APINPCHandling
{
    Include,
    NoAutomation,
    Exclude
}
