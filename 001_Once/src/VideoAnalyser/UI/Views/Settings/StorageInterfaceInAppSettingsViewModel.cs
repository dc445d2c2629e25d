/*
 * View model for one numbered storage slot, whose definition string is kept encrypted in app
 * settings under "StorageInterface_<order>". Every property reads and parses that setting again,
 * so the view sees changes only after Refresh raises change notifications. Set and Rename are the
 * writers. They update the setting and keep VideoAnalyserApplication.AnalysisRepos in step by
 * removing repositories matched by name and adding the newly loaded one. Parse or load failures
 * are swallowed and show up as empty text.
 */
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Common;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Once.VideoAnalyser.UI.Views.Settings
{
    public class StorageInterfaceInAppSettingsViewModel : ViewModelBase
    {
        private readonly int order;

        public int Order => order;
        /// <summary>
        /// Slot 3, for example, is stored under the key "StorageInterface_3".
        /// </summary>
        public string SettingsKey => $"StorageInterface_{order}";
        /// <summary>
        /// Empty when the slot has no value or when the stored string can't be loaded as a
        /// repository.
        /// </summary>
        public string CloudRepositoryName
        {
            get
            {
                var ret = string.Empty;
                var v = AppSettings.GetEncrypted(SettingsKey);
                if (!string.IsNullOrEmpty(v))
                {
                    try
                    {
                        var loaded = VideoAnalyserApplication.LoadRemoteRepoFromString(v);
                        if (loaded != null)
                        {
                            ret = loaded.GetName();
                        }
                    }
                    catch
                    {
                    }
                }

                return ret;
            }
        }

        public string CloudStorageInfo
        {
            get
            {
                var ret = string.Empty;
                var v = AppSettings.GetEncrypted(SettingsKey);
                if (!string.IsNullOrEmpty(v))
                {
                    try
                    {
                        var loaded = VideoAnalyserApplication.LoadRemoteRepoFromString(v);
                        if (loaded != null)
                        {
                            ret = loaded.GetStorageInfo();
                        }
                    }
                    catch
                    {
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// An empty slot counts as local. A filled slot is local only when its storage info starts
        /// with "Local /", so a definition that can't be loaded (empty info) counts as not local.
        /// </summary>
        public bool IsLocalRepository
        {
            get
            {
                var ret = true;
                if (!string.IsNullOrEmpty(AppSettings.GetEncrypted(SettingsKey)))
                {
                    try
                    {
                        ret = CloudStorageInfo.StartsWith("Local /");
                    }
                    catch
                    {
                    }
                }

                return ret;
            }
        }

        public bool HasValue
        {
            get => !string.IsNullOrEmpty(AppSettings.GetEncrypted(SettingsKey));
        }

        /// <summary>
        /// The name shown in the settings list: the stored storage's name.
        /// </summary>
        public string Name => CloudRepositoryName;

        /// <summary>
        /// A filled slot can be deleted from the settings (as DeleteStorageInterfaceCommand allows).
        /// </summary>
        public bool AllowsInAppDeletion => HasValue;

        /// <summary>
        /// A filled slot with readable storage info, other than the built-in "Local", can be renamed.
        /// </summary>
        public bool AllowsInAppSettingsChangesInPreferences => HasValue && !string.IsNullOrEmpty(CloudStorageInfo) && !string.Equals("Local", CloudRepositoryName);

        public StorageInterfaceInAppSettingsViewModel(int order)
        {
            this.order = order;
        }

        /// <summary>
        /// An empty def clears the slot. The stored definition is loaded only to learn its name,
        /// every repository with that name (and any null entry) is removed from the application's
        /// list, and the key is deleted even if loading failed. A non-empty def is saved first,
        /// then loaded and added. If loading fails, the setting stays saved but no repository is
        /// added.
        /// </summary>
        public void Set(String def)
        {
            if (string.IsNullOrEmpty(def))
            {
                var value = AppSettings.GetEncrypted(SettingsKey);
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        AnalysisRepository? loaded = VideoAnalyserApplication.LoadRemoteRepoFromString(value);
                        if (loaded != null)
                        {
                            // Loops over a copy so that entries can be removed from the live list
                            // during the loop.
                            foreach (var remoteRepo in VideoAnalyserApplication.AnalysisRepos.ToList())
                            {
                                if (remoteRepo == null || loaded.GetName() == remoteRepo.GetName())
                                {
                                    VideoAnalyserApplication.AnalysisRepos.Remove(remoteRepo);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                AppSettings.Remove(SettingsKey);
            }
            else
            {
                AppSettings.SetEncrypted(SettingsKey, def);

                try
                {
                    var loaded = VideoAnalyserApplication.LoadRemoteRepoFromString(def);
                    if (loaded != null)
                    {
                        VideoAnalyserApplication.AnalysisRepos.Add(loaded);
                    }
                }
                catch
                {
                }
            }

            Refresh();
        }

        /// <summary>
        /// Replaces the first "&lt;::sep::&gt;"-separated field of the stored definition, which
        /// this code treats as the name. For example,
        /// "Old&lt;::sep::&gt;local&lt;::sep::&gt;C:\Clips" renamed to "New" is stored as
        /// "New&lt;::sep::&gt;local&lt;::sep::&gt;C:\Clips". Repositories named "Old" are then
        /// swapped for one loaded from the new text. Does nothing for an empty slot.
        /// </summary>
        public void Rename(string newName)
        {
            var value = AppSettings.GetEncrypted(SettingsKey);
            if (string.IsNullOrEmpty(value)) return;

            string[] parts = value.Split("<::sep::>");
            string oldName = parts[0];
            parts[0] = newName;
            string changedValue = string.Join("<::sep::>", parts);

            // The new text is saved before the repository list is touched, so a load failure below
            // still leaves the renamed setting in place.
            AppSettings.SetEncrypted(SettingsKey, changedValue);
            try
            {
                foreach (var remoteRepo in VideoAnalyserApplication.AnalysisRepos.ToList())
                {
                    if (remoteRepo == null || oldName == remoteRepo.GetName())
                    {
                        VideoAnalyserApplication.AnalysisRepos.Remove(remoteRepo);
                    }
                }
                var loaded = VideoAnalyserApplication.LoadRemoteRepoFromString(changedValue);
                if (loaded != null)
                {
                    VideoAnalyserApplication.AnalysisRepos.Add(loaded);
                }
            }
            catch
            {
            }
            
            Refresh();
        }

        /// <summary>
        /// Asks bound views to read these properties again, and each one reloads from settings when
        /// it is read.
        /// </summary>
        public override void Refresh()
        {
            OnPropertyChanged(nameof(HasValue));
            OnPropertyChanged(nameof(CloudStorageInfo));
            OnPropertyChanged(nameof(CloudRepositoryName));
            OnPropertyChanged(nameof(IsLocalRepository));
        }

        /// <summary>
        /// Checks slots 0 to 31 in order and returns a fresh view model for the first slot whose
        /// loaded name equals name, or null if none matches. Each check decrypts and loads that
        /// slot's definition.
        /// </summary>
        public static StorageInterfaceInAppSettingsViewModel? GetFirstByName(string name)
        {
            for (int i = 0; i < 32; i++)
            {
                var csvm = new StorageInterfaceInAppSettingsViewModel(i);
                if (csvm != null)
                {
                    if (csvm.CloudRepositoryName == name) return csvm;
                }
            }
            return null;
        }
    }
}
