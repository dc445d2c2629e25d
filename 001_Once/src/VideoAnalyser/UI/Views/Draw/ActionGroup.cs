using System.Collections.Generic;

namespace Once.VideoAnalyser.UI.Views.Draw;

/// <summary>
/// A group in the tree of actions the sidebar shows: it holds its sub-groups in order and knows
/// the group it belongs to.
/// </summary>
public class ActionGroup
{
    private readonly List<ActionGroup> groups = new();

    public ActionGroup Parent { get; private set; }

    /// <summary>Appends a group, taking it out of the group it was in.</summary>
    public void AddAction(ActionGroup group)
    {
        group.Parent?.RemoveGroup(group);
        group.Parent = this;
        groups.Add(group);
    }

    public void RemoveGroup(ActionGroup group)
    {
        if (groups.Remove(group))
        {
            group.Parent = null;
        }
    }

    /// <summary>Places a group just above one of this group's groups (at the end when that one is not here).</summary>
    public void InsertGroupAbove(ActionGroup target, ActionGroup moved)
    {
        moved.Parent?.RemoveGroup(moved);
        int index = groups.IndexOf(target);
        groups.Insert(index < 0 ? groups.Count : index, moved);
        moved.Parent = this;
    }
}
