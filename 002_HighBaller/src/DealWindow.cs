namespace HighBaller;

/// <summary>
/// The deal window picked for auto scheduling. Options 1 to 4 follow the game's windows 0 to 3 in
/// order; Current ("Window 5") is resolved from the game clock.
/// </summary>
public enum DealWindow
{
    Morning = 1,
    Afternoon,
    Night,
    LateNight,
    Current
}
