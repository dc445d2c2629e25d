using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder
{
    /// <summary>The margin that puts a style button on its end's icon slot of the bar, as laid out now.</summary>
    private static Thickness StyleButtonGapToBar(IntroOutroBar bar, Button button) => bar.StyleButtonMargin(button);

    /// <summary>An Add row: the kind it adds, its button, the button's text, the note for the plan's effect and the rate picker (none for a pause).</summary>
    private sealed record AddButton(BandKind Kind, Button Button, TextBlock Text, TextBlock Effect, Picker? Rate);

    /// <summary>One apply button of the pause block and its text.</summary>
    private sealed record PauseTool(Button Button, TextBlock Text);

    /// <summary>The pause block: the length picker and the buttons that apply it to this action and to every action.</summary>
    private sealed record PauseBlock(Picker Length, PauseTool Action, PauseTool Project);

    /// <summary>
    /// The pauses in scope now: how many, in how many actions, and their shortest and longest length.
    /// </summary>
    internal sealed class PausesNow
    {
        private const double SameLength = 1e-9;

        public int Count { get; private init; }
        public int Actions { get; private init; }
        public double Shortest { get; private init; }
        public double Longest { get; private init; }

        /// <summary>True when there are pauses and they all have one length.</summary>
        public bool OneLength => Count > 0 && Longest - Shortest <= SameLength;

        /// <summary>Counts the pauses of each action's list; an action counts when it holds at least one pause.</summary>
        public static PausesNow Of(IEnumerable<IReadOnlyList<PauseInterval>> actions)
        {
            int count = 0, withPauses = 0;
            double shortest = double.MaxValue, longest = 0;
            foreach (var pauses in actions)
            {
                if (pauses is null || pauses.Count == 0) continue;
                withPauses++;
                foreach (var pause in pauses)
                {
                    count++;
                    shortest = System.Math.Min(shortest, pause.Duration);
                    longest = System.Math.Max(longest, pause.Duration);
                }
            }
            return count == 0 ? new PausesNow() : new PausesNow { Count = count, Actions = withPauses, Shortest = shortest, Longest = longest };
        }

        /// <summary>These pauses together with another set's.</summary>
        public PausesNow With(PausesNow other)
        {
            if (other is null || other.Count == 0) return this;
            if (Count == 0) return other;
            return new PausesNow
            {
                Count = Count + other.Count,
                Actions = Actions + other.Actions,
                Shortest = System.Math.Min(Shortest, other.Shortest),
                Longest = System.Math.Max(Longest, other.Longest),
            };
        }
    }
}
