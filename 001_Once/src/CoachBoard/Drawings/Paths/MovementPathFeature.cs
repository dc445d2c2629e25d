namespace Once.CoachBoard.Drawings.Paths;

/// <summary>When the boards show the paths along which players move between boards.</summary>
public enum MovementPathDisplay
{
    Always,
    Selected,
    Never,
}

/// <summary>Movement-path settings read from the program settings at start.</summary>
public static class MovementPathFeature
{
    public static bool CurvedMovementEnabled { get; set; }

    public static MovementPathDisplay DefaultDisplay { get; set; } = MovementPathDisplay.Always;
}
