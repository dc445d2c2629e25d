namespace Once.VideoAnalyser.Infrastructure.Helpers;

/// <summary>
/// Gives names that differ from a set of taken names by appending " (2)", " (3)", ...
/// </summary>
public class UniqueNameGenerator
{
    private readonly HashSet<string> takenNames;

    public UniqueNameGenerator(IEnumerable<string> existingNames)
    {
        takenNames = new HashSet<string>(existingNames, StringComparer.Ordinal);
    }

    /// <summary>
    /// <paramref name="name"/> itself when it is free, else the first free "name (n)"; the name
    /// returned counts as taken from then on.
    /// </summary>
    public string CreateUniqueName(string name)
    {
        name ??= string.Empty;
        string candidate = name;
        for (int i = 2; takenNames.Contains(candidate); i++)
        {
            candidate = $"{name} ({i})";
        }
        takenNames.Add(candidate);
        return candidate;
    }
}
