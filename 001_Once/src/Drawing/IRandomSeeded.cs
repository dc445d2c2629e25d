namespace Once.Drawing;

/// <summary>A symbol whose random look is drawn from a seed.</summary>
public interface IRandomSeeded
{
    int Seed { get; set; }
}
