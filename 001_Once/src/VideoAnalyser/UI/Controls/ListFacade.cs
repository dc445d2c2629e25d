using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Read-only list view over a list; the list is not copied.
/// </summary>
public class ListFacade<T>(List<T> items) : ReadOnlyCollection<T>(items);
