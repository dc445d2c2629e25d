/*
 * Provides the list of selectable application languages, defaults to en-GB, and turns the user's
 * choice into a culture name delivered through the Result task. SelectedLanguage ignores null, so
 * once a language is set it can be changed but never cleared. AcceptCommand and CloseWindowCommand
 * both only raise CloseWindowRequestEventHandler; closing the window is left to whoever listens.
 * Complete may be called more than once: only the first call fixes Result.
 */
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.Main;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Windows.LanguageSelection
{
    public class WndLanguageSelectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Awaiters get the culture name once Complete runs. Until then the task stays pending.
        /// </summary>
        public Task<string> Result => _tcs.Task;
        #region Events
        /// <summary>
        /// A public delegate field, not an event, so any holder can invoke or overwrite it.
        /// </summary>
        public EventHandler CloseWindowRequestEventHandler;
        #endregion

        #region Private variables
        /// <summary>
        /// TrySetResult on this source keeps the first result and ignores later calls.
        /// </summary>
        private readonly TaskCompletionSource<string> _tcs = new();
        private string appTitle;
        private List<ApplicationLanguage> languages;
        private ApplicationLanguage selectedLanguage;
        #endregion

        #region Command properties
        public Command AcceptCommand { get; private set; }
        public Command CloseWindowCommand { get; private set; }
        #endregion

        #region Properties
        public string AppTitle
        {
            get { return appTitle; }
            set
            {
                appTitle = value;
                OnPropertyChanged("AppTitle");
            }
        }

        public List<ApplicationLanguage> Languages
        {
            get { return languages; }
            set
            {
                languages = value;
                OnPropertyChanged("Languages");
            }
        }

        public ApplicationLanguage SelectedLanguage
        {
            get { return selectedLanguage; }
            set
            {
                // Null assignments, for example from the combo box binding, are dropped and keep
                // the previous selection.
                if (value != null)
                {
                    selectedLanguage = value;
                    // Re-queries the command's CanExecute predicate, which depends on
                    // SelectedLanguage being non-null.
                    AcceptCommand.RaiseCanExecuteChanged();
                    // A null property name signals that every property changed.
                    OnPropertyChanged(null);
                }
            }
        }
        #endregion

        #region Public methods
        public void CloseWindow() => CloseWindowRequestEventHandler?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Completes with the currently chosen language code (e.g. "de-DE").
        /// Falls back to "en-GB" if no language selected for some reason.
        /// </summary>
        public void Complete() => _tcs.TrySetResult(SelectedLanguage?.Culture?.Name ?? "en-GB");
        #endregion

        #region Constructor
        public WndLanguageSelectionViewModel()
        {
            // Must be created before SelectedLanguage is assigned below, because the setter calls
            // RaiseCanExecuteChanged on it.
            AcceptCommand = new RelayCommand(CloseWindow, () => SelectedLanguage != null);
            CloseWindowCommand = new RelayCommand(CloseWindow, null);
            AppTitle = "AlraLia Analyser";

            var _languages = new List<ApplicationLanguage>();

            // The array order is the order shown in the combo box.
            foreach (string key in new[] { "en-GB", "de-DE", "hr-HR", "it-IT", "es-ES", "fr-FR", "pl-PL", "pt-PT", "el-GR", "bg-BG", "ru-RU", "hu-HU", "zh-HANS", "ar-AR", "ro-RO", "he-IL" })
            {
                var appLanguage = new ApplicationLanguage
                {
                    Culture = new CultureInfo(key)
                };
                // Uses the parent culture's native name, title-cased with this culture's rules.
                // For "de-DE" the parent is "de", shown as "Deutsch".
                appLanguage.DisplayName = appLanguage.Culture.TextInfo.ToTitleCase(appLanguage.Culture.Parent.NativeName);

                _languages.Add(appLanguage);
            }

            Languages = _languages;

            // At construction nothing is selected yet, so this picks en-GB. If it were absent,
            // FirstOrDefault would yield null and the setter would ignore it.
            if (SelectedLanguage == null)
                SelectedLanguage = Languages.FirstOrDefault(l => l.Culture.Name == "en-GB");
        }
        #endregion
    }
}
