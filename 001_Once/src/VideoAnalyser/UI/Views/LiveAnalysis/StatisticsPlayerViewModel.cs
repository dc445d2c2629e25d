using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using Once.VideoAnalyser.UI.ViewModels;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

/// <summary>
/// State of the statistics tab's player: whether the record-observation buttons show, the
/// action log and the log's scroll position.
/// </summary>
public class StatisticsPlayerViewModel
{
    public bool ShowRecordButtons { get; set; } = true;

    public StatisticsActionList StatisticsActionsData { get; } = new();

    public StatisticsScroll StatisticsActionsScroll { get; } = new();
}

/// <summary>The statistics action log; ListenItemsAdded reports every entry added to it.</summary>
public class StatisticsActionList : ObservableCollection<VideoActionViewModel>
{
    public IObservable<VideoActionViewModel> ListenItemsAdded =>
        Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => CollectionChanged += h, h => CollectionChanged -= h)
            .Where(e => e.EventArgs.Action == NotifyCollectionChangedAction.Add)
            .SelectMany(e => e.EventArgs.NewItems!.Cast<VideoActionViewModel>());
}

/// <summary>Vertical scroll offset of the statistics action log; 0 shows the newest entry.</summary>
public class StatisticsScroll
{
    public double OffsetY { get; set; }
}

/// <summary>A player followed by the tracker, with the template settings of the person it is.</summary>
public sealed class TrackedVideoPlayer
{
    public PersonTemplateSettings? TemplateSettings { get; init; }
}

public sealed class PersonTemplateSettings
{
    public string personName { get; init; } = string.Empty;
}
