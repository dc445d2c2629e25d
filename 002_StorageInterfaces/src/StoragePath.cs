/*
 * Holds an immutable absolute path as a list of validated segments, where an empty list is the
 * root. The constructor rejects blank, relative or slash-containing segments, so every stored path
 * stays in that form. Equality and hashing compare the segment sequences, which lets equal paths
 * match in sets and dictionaries.
 */
namespace StorageInterfaces;

public readonly record struct StoragePath {
  public IReadOnlyList<string> Segments { get; }
  /// <summary>
  /// The null check covers default(StoragePath), whose Segments is null.
  /// </summary>
  public string Name =>
    Segments == null || Segments.Count == 0
      ? string.Empty
      : Segments[Segments.Count - 1];
  public bool IsRoot => Segments.Count == 0;
  /// <summary>
  /// The root is its own parent, and /a/b gives /a.
  /// </summary>
  public StoragePath Directory =>
    IsRoot
      ? this
      : new StoragePath(Segments.Take(Segments.Count - 1));

  public StoragePath(IEnumerable<string> segments) {
    ArgumentNullException.ThrowIfNull(segments);
    // The sequence is copied once, so the checks and the stored value see the same items.
    string[] t = segments.ToArray();
    // new StoragePath("") also yields the root.
    if (t.Length == 0 || (t.Length == 1 && string.IsNullOrEmpty(t[0]))) {
      Segments = Array.Empty<string>();
      return;
    }

    foreach (string s in t) {
      if (string.IsNullOrWhiteSpace(s))
        throw new ArgumentException("Invalid segment: '" + s + "'");
      if (s is "." or "..")
        throw new ArgumentException("Relative segments not allowed");
      if (s.Contains('/'))
        throw new ArgumentException("Segment must not contain '/'");
    }
    Segments = t;
  }

  public StoragePath(params string[] segments) : this((IEnumerable<string>)segments) {
  }

  public StoragePath Append(string segment) {
    // The new segment goes through the constructor, so it is validated too.
    return new StoragePath(Segments.Append(segment));
  }

  /// <summary>
  /// Replaces the record's generated comparison of the list reference with an element-by-element
  /// comparison.
  /// </summary>
  public bool Equals(StoragePath other) {
    return Segments.SequenceEqual(other.Segments);
  }

  /// <summary>
  /// The comparison is case-sensitive, and a path is a prefix of itself. The root is a prefix of
  /// every path, /a is a prefix of /a/b, and /a/b is not a prefix of /a.
  /// </summary>
  public bool IsPrefixOf(StoragePath other) {
    if (Segments.Count > other.Segments.Count) return false;
    for (int i = 0; i < Segments.Count; i++)
      if (Segments[i] != other.Segments[i]) return false;
    return true;
  }

  public override int GetHashCode() {
    HashCode hc = new HashCode();
    foreach (string s in Segments)
      hc.Add(s);
    return hc.ToHashCode();
  }

  /// <summary>
  /// The root renders as "/", and the segments a and b render as "/a/b".
  /// </summary>
  public override string ToString() => "/" + string.Join("/", Segments);
}

public readonly record struct GrepMatch(StoragePath Path, int LineNumber, string Line);
