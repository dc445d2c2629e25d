namespace Once.VideoAnalyser.Database.db;

/// <summary>What came of adding an extra label to an action template.</summary>
public enum LabelAddResult
{
    Added,
    Duplicate,
    Empty
}
