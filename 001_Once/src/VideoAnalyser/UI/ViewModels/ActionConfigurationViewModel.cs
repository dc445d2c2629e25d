/*
 * Wraps a database action configuration for the UI. It exposes the name with change notification
 * and splits the actions by type into collections of template view models. The attack list is
 * built once and cached. The defend, other and player lists are rebuilt on every read.
 */
using Avalonia.Collections;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.UI.Common;
using System.Collections.ObjectModel;

namespace Once.VideoAnalyser.UI.ViewModels;

public class ActionConfigurationViewModel : ViewModelBase {

    private DBActionConfiguration ActionConfiguration { get; }

    public string Name {
        get => ActionConfiguration.Name;
        set {
            // Writes straight through to the wrapped database object, so the new name lives in
            // that record; the notification follows so bindings re-read it.
            ActionConfiguration.Name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    private ObservableCollection<ActionTemplateViewModel> actionsAttack;

    public ObservableCollection<ActionTemplateViewModel> ActionsAttack {
        get {
            // Built on first read only. Later changes to ActionConfiguration.Actions do not show
            // up in this cached list.
            if (Equals(actionsAttack, null)) actionsAttack =
                new ObservableCollection<ActionTemplateViewModel>(
                    ActionConfiguration.Actions.Where(a => a.ActionType == ActionType.Attacking).Select(a => new ActionTemplateViewModel(a))
                );
            return actionsAttack;
        }
    }
    /// <summary>
    /// A new collection with new view models on every read, so items added to a returned collection
    /// are gone on the next read.
    /// </summary>
    public ObservableCollection<ActionTemplateViewModel> ActionsDefend =>
        new ObservableCollection<ActionTemplateViewModel>(
            ActionConfiguration.Actions.Where(a => a.ActionType == ActionType.Defending).Select(a => new ActionTemplateViewModel(a))
        );
    public ObservableCollection<ActionTemplateViewModel> ActionsOther =>
        new ObservableCollection<ActionTemplateViewModel>(
            ActionConfiguration.Actions.Where(a => a.ActionType == ActionType.Other).Select(a => new ActionTemplateViewModel(a))
        );

    public ObservableCollection<PlayerOrLabelViewModel> Players =>
            new ObservableCollection<PlayerOrLabelViewModel>(
                    ActionConfiguration.PlayersAndLabels.Select(a => new PlayerOrLabelViewModel(a))
                );

    /// <summary>
    /// Stores the reference without a null check; a null argument only fails when a property is
    /// first read.
    /// </summary>
    public ActionConfigurationViewModel(DBActionConfiguration actionConfiguration) {
        ActionConfiguration = actionConfiguration;
    }
}
