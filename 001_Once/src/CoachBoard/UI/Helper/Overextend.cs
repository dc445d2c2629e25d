namespace Once.CoachBoard.UI.Helper;

/// <summary>The ends of a scrolled lane that may be pulled past their limit.</summary>
[System.Flags]
public enum Overextend
{
    Start = 1,
    End = 2,
}
