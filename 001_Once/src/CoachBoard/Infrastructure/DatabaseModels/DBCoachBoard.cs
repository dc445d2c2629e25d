using System;
using System.Collections.Generic;

namespace Once.CoachBoard.Infrastructure.DatabaseModels;

/// <summary>One tactical board (one frame of a training's animation) with its drawing elements.</summary>
public class DBCoachBoard
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Title { get; set; } = "";
    public int Order { get; set; }
    public string Team1 { get; set; } = "";
    public string Team2 { get; set; } = "";
    public string FieldPerspective { get; set; } = "";
    /// <summary>Seconds of the transition from the previous board to this one.</summary>
    public double TransitionDuration { get; set; }
    public bool ContainsGroupedElements { get; set; }
    public DateTime CreationDate { get; set; }
    public DateTime ModifiedDate { get; set; }
    public DBTraining Training { get; set; }
    /// <summary>Each group holds the ids of the elements grouped together.</summary>
    public List<HashSet<string>> Groups { get; set; } = new();
    public List<DBDrawingElement> DrawingElements { get; set; } = new();
}
