using System;

namespace Once.CoachBoard.Infrastructure;

/// <summary>The coach board's log outputs, set by the program at start.</summary>
public static class CoachBoardLog
{
    public static Action<string> Info { get; set; } = Console.WriteLine;

    public static Action<string, string> LogToRemote { get; set; } = (_, _) => { };
}
