using System;
using System.Collections.Generic;

namespace Once.CoachBoard.Infrastructure.DatabaseModels;

/// <summary>A training (coach-board project): its notes, its field and its tactical boards.</summary>
public class DBTraining
{
    private const string CurrentDbVersion = "1";

    /// <summary>The background designs a training may use.</summary>
    private static readonly HashSet<string> Designs = new() { "default", "grass" };

    public string Id { get; set; } = CreateNewId();
    public string DbVersion { get; set; } = CurrentDbVersion;
    public string Title { get; set; } = "";
    public string Sport { get; set; } = "";
    public string SportIndex { get; set; } = "0";
    public DateTime CreationDate { get; set; }
    public DateTime ModifiedDate { get; set; }
    public string Description { get; set; } = "";
    public string TrainingObjectives { get; set; } = "";
    public string Introduction { get; set; } = "";
    public string MainPart { get; set; } = "";
    public string Finishing { get; set; } = "";
    public string Space { get; set; } = "";
    public string Equipment { get; set; } = "";
    public string Duration { get; set; } = "";
    public string Intensity { get; set; } = "";
    public string Players { get; set; } = "";
    /// <summary>The field's line layout: the sport index followed by a variant digit, or "custom" for FieldCustomImage.</summary>
    public string FieldLines { get; set; } = "00";
    /// <summary>A picture file path or base64 PNG used as the field when FieldLines is "custom".</summary>
    public string FieldCustomImage { get; set; } = "";
    public bool FieldStripes { get; set; }
    public bool FieldMapped { get; set; }
    public string BackgroundKind { get; set; } = "design";
    public string BackgroundValue { get; set; } = "default";
    /// <summary>The file the training was read from; empty for one not yet saved.</summary>
    public string FilePath { get; set; } = "";
    public List<DBCoachBoard> TacticalBoards { get; set; } = new();

    public static string CreateNewId() => Guid.NewGuid().ToString("D");

    public static DBTraining CreateNew() => new DBTraining { CreationDate = DateTime.Now, ModifiedDate = DateTime.Now };

    /// <summary>A new empty board placed after the training's existing boards.</summary>
    public static DBCoachBoard CreateTacticalBoard(DBTraining training) => new DBCoachBoard
    {
        Training = training,
        Order = training.TacticalBoards.Count,
        CreationDate = DateTime.Now,
        ModifiedDate = DateTime.Now,
    };

    /// <summary>Sets the background and makes sure the training has a board to draw it on.</summary>
    public void SetBackground(string kind, string value)
    {
        BackgroundKind = kind;
        BackgroundValue = value;
        if (TacticalBoards.Count == 0)
            TacticalBoards.Add(CreateTacticalBoard(this));
    }

    public bool HasValidBackgroundGroup() => BackgroundKind == "design" && Designs.Contains(BackgroundValue);
}
