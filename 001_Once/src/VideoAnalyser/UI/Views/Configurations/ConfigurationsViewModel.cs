/*
 * Loads every action configuration from the application's shared repository into an observable
 * list, moves the default sport's configuration to the front, and exposes commands to add,
 * duplicate, delete, rename, import and export configurations. The add, duplicate and import
 * commands each put the new configuration both into the list and into the repository, and save the
 * repository at once. Assigning a selected configuration subscribes to property changes on its
 * actions, so edits to the tracked action properties are saved straight away. Renaming takes two
 * steps: entering edit mode copies the current name into NewConfigurationName, and the rename
 * command writes that value back.
 */
using Avalonia.Threading;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Helpers;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Once.VideoAnalyser.UI.Views.Configurations
{
    public class ConfigurationsViewModel : ViewModelBase
    {
        private ObservableCollection<ConfigurationViewModel>? configurations;
        private ConfigurationViewModel? selectedConfiguration;
        private string? newConfigurationName;
        private string? settingsPlayersLabel;

        /// <summary>
        /// All commands are created in the constructor, and each command that takes a
        /// ConfigurationViewModel parameter does nothing when it is null.
        /// </summary>
        public Command AddActionConfigurationCommand { get; private set; }
        public Command EnterConfigurationRenameModeCommand { get; private set; }
        public Command ExitConfigurationRenameModeCommand { get; private set; }
        public Command ExportConfigurationCommand { get; set; }
        public Command ImportConfigurationCommand { get; set; }
        public Command DeleteConfigurationCommand { get; set; }
        public Command RenameConfigurationCommand { get; set; }
        public Command DuplicateConfigurationCommand { get; set; }

        public ObservableCollection<ConfigurationViewModel>? Configurations
        {
            get => configurations;
            set
            {
                configurations = value;
                OnPropertyChanged(nameof(Configurations));
            }
        }

        /// <summary>
        /// Every assignment subscribes A_PropertyChanged to each action of the new value, so later
        /// edits to those actions trigger saving.
        /// </summary>
        public ConfigurationViewModel? SelectedConfiguration
        {
            get => selectedConfiguration;
            set
            {
                selectedConfiguration = value;
                if (value != null && value.AllActions != null)
                {
                    foreach (ActionTemplateViewModel avm in value.AllActions)
                    {
                        avm.PropertyChanged += A_PropertyChanged;
                    }
                }

                OnPropertyChanged(nameof(SelectedConfiguration));
            }
        }

        public string? NewConfigurationName
        {
            get => newConfigurationName;
            set
            {
                newConfigurationName = value;
                OnPropertyChanged(nameof(NewConfigurationName));
            }
        }

        public string? SettingsPlayersLabel
        {
            get => settingsPlayersLabel;
            set
            {
                settingsPlayersLabel = value;
                OnPropertyChanged(nameof(SettingsPlayersLabel));
            }
        }

        //Events
        void A_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these action property names cause a save; a change to any other property is
            // ignored.
            List<string> actions = ["Name", "DefaultStart", "DefaultEnd", "RecordingType", "IsVisible", "IsChecked", "ExtraLabelsToShow"];

            if (e != null && !string.IsNullOrEmpty(e.PropertyName) && actions.IndexOf(e.PropertyName) > -1)
            {
                // The save goes to the currently selected configuration rather than one found from
                // the sender; for example, toggling IsVisible on an action saves
                // SelectedConfiguration.
                SelectedConfiguration?.SaveChanges();
            }
        }

        public ConfigurationsViewModel()
        {
            AddActionConfigurationCommand = new RelayCommand(() =>
            {
                try
                {
                    // The new configuration gets the localized new-tab name and is added to the
                    // list before the repository; any exception along the way is only written to
                    // the console.
                    DBActionConfiguration newConfig = DBActionConfiguration.CreateNewActionConfiguration(Labels.GetLabel("ConfigurationsView_TabControl_NewTab"));

                    Configurations?.Add(new ConfigurationViewModel(newConfig));

                    var repo = VideoAnalyserApplication.ActionConfigRepo;
                    repo.AddOrUpdate(newConfig);
                    repo.Save();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            });

            DeleteConfigurationCommand = new RelayCommand<ConfigurationViewModel>((ConfigurationViewModel configurationVM) =>
            {
                if (configurationVM == null)
                {
                    return;
                }

                // The repository entry is removed before the list entry.
                configurationVM.DeleteDBActionConfigurationFromRepo();
                Configurations?.Remove(configurationVM);
            });

            DuplicateConfigurationCommand = new RelayCommand<ConfigurationViewModel>((ConfigurationViewModel configurationVM) =>
            {
                if (configurationVM == null)
                {
                    return;
                }

                // Configurations is asserted non-null here, and the names of all current entries
                // go to the generator, so the copy's name is checked against each of them.
                List<string> existingNames = this.Configurations!.Select(a => a.ConfigurationName).ToList()!;
                var uniqueNameGen = new UniqueNameGenerator(existingNames);

                DBActionConfiguration newConfig = configurationVM.MakeDBActionConfigurationCopy();
                // The copy first carries the source name, and the generator replaces it with one
                // built from the existing names.
                newConfig.Name = uniqueNameGen.CreateUniqueName(newConfig.Name);

                Configurations?.Add(new ConfigurationViewModel(newConfig));

                var repo = VideoAnalyserApplication.ActionConfigRepo;
                repo.AddOrUpdate(newConfig);
                repo.Save();
            });

            EnterConfigurationRenameModeCommand = new RelayCommand<ConfigurationViewModel>((ConfigurationViewModel configurationVM) =>
            {
                if (configurationVM == null)
                {
                    return;
                }

                // A configuration with an empty or null name does not enter edit mode, and
                // NewConfigurationName keeps its previous value.
                if (!string.IsNullOrEmpty(configurationVM.ConfigurationName))
                {
                    NewConfigurationName = configurationVM.ConfigurationName;
                    configurationVM.IsInNameEditMode = true;
                }
            });

            ExitConfigurationRenameModeCommand = new RelayCommand<ConfigurationViewModel>((ConfigurationViewModel configurationVM) =>
            {
                if (configurationVM == null)
                {
                    return;
                }

                // Leaves edit mode without writing NewConfigurationName back, so the name stays as
                // it was.
                configurationVM.IsInNameEditMode = false;
            });

            ExportConfigurationCommand = new RelayCommand<ConfigurationViewModel>((ConfigurationViewModel configurationVM) =>
            {
                if (configurationVM == null)
                {
                    return;
                }

                // The dialog runs asynchronously on the UI thread, so the command returns before
                // the user picks a file; an empty filename, such as from a cancelled dialog,
                // exports nothing.
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    string filename = await DialogService.ShowExportConfigurationToXmlDialog(Labels.GetLabel("ActionConfigurationExportDialog_Title"));
                    if (!string.IsNullOrEmpty(filename))
                    {
                        configurationVM.ExportDBActionConfigurationToFile(filename);
                    }
                });
            });

            ImportConfigurationCommand = new RelayCommand(() =>
            {
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var filename = await DialogService.ShowImportConfigurationDialog(Labels.GetLabel("ActionConfigurationImportDialog_Title"));
                    // The dialog returns an array of paths; an empty array means nothing was
                    // chosen, and otherwise only the first path is imported.
                    if (filename.Length == 0)
                    {
                        return;
                    }

                    var repo = VideoAnalyserApplication.ActionConfigRepo;
                    DBActionConfiguration? importedConfig = DAL.Repositories.ActionConfigurationRepository.ImportConfiguration(filename[0]);
                    if (importedConfig != null)
                    {
                        // The Id is taken from a freshly created, unused configuration, so the
                        // import gets an Id of its own instead of the one read from the file.
                        importedConfig.Id = DBActionConfiguration.CreateNewActionConfiguration("").Id;

                        repo.AddOrUpdate(importedConfig);
                        repo.Save();
                        // Unlike the add command, this one saves to the repository before it adds
                        // the entry to the list.
                        Configurations?.Add(new ConfigurationViewModel(importedConfig));
                    }
                });
            });

            RenameConfigurationCommand = new RelayCommand<ConfigurationViewModel>((ConfigurationViewModel configurationVM) =>
            {
                if (configurationVM == null)
                {
                    return;
                }

                // An empty new name leaves the configuration unchanged, but edit mode is still
                // exited below.
                if (!string.IsNullOrEmpty(NewConfigurationName))
                {
                    configurationVM.ConfigurationName = NewConfigurationName;
                    configurationVM.SaveChanges();
                }

                configurationVM.IsInNameEditMode = false;
            });

            // The initial load sorts the plain list before it is wrapped in the
            // ObservableCollection, so the view first shows it in sorted order.
            var repo = VideoAnalyserApplication.ActionConfigRepo;
            var configs = new List<ConfigurationViewModel>();

            foreach (var config in repo.GetAll())
            {
                configs.Add(new ConfigurationViewModel(config));
            }

            SortConfigurations(configs);
            this.Configurations = new ObservableCollection<ConfigurationViewModel>(configs);
            SettingsPlayersLabel = GetSettingsPlayersLabel();
        }

        private string GetSettingsPlayersLabel()
        {
            // A stored PlayersLabel setting takes precedence, and a null or empty value falls back
            // to the localized SettingsPlayers label.
            string? playerLabel = AppSettings.Get("PlayersLabel");
            if (string.IsNullOrEmpty(playerLabel))
            {
                playerLabel = Labels.GetLabel("SettingsPlayers");
            }
            return playerLabel;
        }

        /// <summary>
        /// Sorts the configurations so that the one with name of the default sport is at the first place
        /// </summary>
        private static void SortConfigurations(List<ConfigurationViewModel> configList)
        {
            string? defaultSport = AppSettings.Get("DefaultSportType");

            ConfigurationViewModel? config;
            // The setting value is turned into a label key; for example, a setting of Hockey
            // compares names against the localized label for SportHockey.
            if (!string.IsNullOrEmpty(defaultSport) && configList.Exists(x => x.ConfigurationName == Labels.GetLabel($"Sport{defaultSport}")))
            {
                config = configList.Find(x => x.ConfigurationName == Labels.GetLabel($"Sport{defaultSport}"));
            }
            else
            {
                // If no default sport is set, or no configuration carries its name, the localized
                // football name is searched for instead.
                config = configList.Find(x => x.ConfigurationName == Labels.GetLabel("SportFootball"));
            }

            // Only the first match is moved to index 0, and the other entries keep their order;
            // with no match, the list stays unchanged.
            if (config != null)
            {
                configList.Remove(config);
                configList.Insert(0, config);
            }
        }

        /// <summary>
        /// Does nothing on navigation, since the list is loaded only once, in the constructor.
        /// </summary>
        public override void OnNavigatedTo(object? parameters = null)
        {

        }
    }
}
