using System.Collections;
using System.Collections.Generic;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Read-only list view over a list; the list is not copied.
/// </summary>
public class ListFacade<T> : IReadOnlyList<T>
{
    private readonly List<T> items;

    public ListFacade(List<T> items)
    {
        this.items = items ?? new List<T>();
    }

    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    public override string ToString() => string.Join(", ", items);
}
