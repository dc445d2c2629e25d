using System.Collections;

namespace Once.VideoAnalyser.Infrastructure.Logging;

/// <summary>
/// Read-only list view over an array; the array is not copied.
/// </summary>
public class ArrayFacade<T> : IReadOnlyList<T>
{
    private readonly T[] items;

    public ArrayFacade(T[] items)
    {
        this.items = items ?? Array.Empty<T>();
    }

    public T this[int index] => items[index];

    public int Count => items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}
