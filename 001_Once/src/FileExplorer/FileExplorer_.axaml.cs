/*
 * Presents one directory of a StorageInterface in a FileExplorerList and surrounds it with
 * navigation buttons, a search box, filter options, a column header and a progress bar.
 * LoadStorageInterface must run first, because every other operation reads storageInterface and
 * currentLocation. Navigation goes through LoadStoragePath, which checks that the folder exists,
 * fills the list, records history and refreshes the buttons. A missing folder starts
 * RecursiveRecovery, which climbs to the nearest ancestor that exists. Rename, new folder and
 * delete change storage first and then resync the list through RefreshListPartial, which falls
 * back to a full RefreshList.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using StorageInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FileExplorer;

public partial class FileExplorer_ : UserControl
{
    /// <summary>
    /// Forwarded from the inner list, so header, filter and entry colours all read from one theme
    /// object.
    /// </summary>
    public FileEntryTheme FileEntryTheme => this.mainFileExplorer.FileEntryTheme;

    /// <summary>
    /// When false, UpdateFilter ignores the checked filter options and applies only search text and
    /// NegativeFilter.
    /// </summary>
    private bool isFilterActive = false;

    /// <summary>
    /// Caller-supplied pairs of an async condition and an action, handed to the list on every load
    /// or sync so each entry can be decorated.
    /// </summary>
    private List<(Func<FileEntry, Task<bool>>, Action<FileEntry>)>? additionalFileOperations = null;
    /// <summary>
    /// Built-in counterpart of additionalFileOperations with synchronous conditions; filled by
    /// LoadInternalAdditionalFileOperations.
    /// </summary>
    private List<(Func<FileEntry, bool>, Action<FileEntry>)>? internalAdditionalFileOperations;

    StorageInterface storageInterface;

    private CopyData copyData;
    private bool hasCopyData;
    private bool calculatingProgressFlag;
    private bool hasCash;
    private List<StoragePath> navigationHistory;

    #region GUI variables
    //Control group
    FileExplorerList mainFileExplorer;
    private Grid controlGrid;
    private Border backButton;
    private Border forwardButton;
    private Border upButton;
    private Border reloadButton;
    private Border newFolderButton;
    private Border filterButton;
    private Border filterOptionsButton;
    private Control filterGroup;

    private Image backButtonImage;
    private Image forwardButtonImage;
    private Image upButtonImage;
    private Image reloadButtonImage;
    private Image newFolderImage;
    private Image filterButtonImage;
    private Image filterOptionsButtonImage;

    private Image searchIcon;
    private TextBox searchBox;
    private Border pathBox;
    private Border filterOptionsListBorder;
    private StackPanel pathBoxContent;
    private StackPanel filterOptionsListPanel;
    private Flyout filterOptionsListFlyout;
    private TopLevel searchFocusWatcher;

    //Header row
    private Grid gridRow2;

    private TextBlock NameColumnTitle;
    private TextBlock DateCreatedColumnTitle;
    private TextBlock DateModifiedColumnTitle;
    private TextBlock ExtraColumnTitle;
    private TextBlock MoreOptionsColumnTitle;

    private Image SortNameIcon;
    private Image SortDateCreatedIcon;
    private Image SortDateModifiedIcon;
    private Control NameColumnGroup;
    private Control DateCreatedColumnGroup;
    private Control DateModifiedColumnGroup;
    private Border listHeaderSeperator;

    //Progress Bar
    private ProgressBar progressBar;
    private Border cancelTransferButton;
    private Image cancelTransferButtonImage;
    private TextBlock progressBarOperationText;
    private TextBlock progressBarOperationProgress;
    private Border progressBarBlock;
    #endregion

    private bool activelyLoadingFileList = false;

    /// <summary>
    /// Stores the value and runs the callback only when it differs by object.Equals, so setting the
    /// same colour or tooltip twice does not rebuild the UI.
    /// </summary>
    private void Set<T> (ref T field, T value, Action onChanged)
    {
        if (Equals(field, value))
        {
            return;
        }

        field = value;

        onChanged();
    }

    #region Style and StyleObject
    private IStyle normalTextBoxStyle;
    private IStyle pointeroverTextBoxStyle1;
    private IStyle pointeroverTextBoxStyle2;
    private IStyle focusWithinTextBoxStyle1;
    private IStyle focusWithinTextBoxStyle2;
    private IStyle watermarkTextBoxStyle2;
    private IStyle watermarkTextBoxStyle3;
    private IStyle invalidTextBoxStyle;

    bool isRenameActive = false;

    private const double SwipeThreshold = 0.3;

    /// <summary>
    /// The five colours above rebuild the theme through UpdateUITheme; the two hover colours below
    /// only store the value and are picked up on the next rebuild.
    /// </summary>
    public Color PrimaryTextColor { get => primaryTextColor; set => Set(ref primaryTextColor, value, UpdateUITheme); }
    public Color SecondaryTextColor { get => secondaryTextColor; set => Set(ref secondaryTextColor, value, UpdateUITheme); }
    public Color PopupColor { get => popupColor; set => Set(ref popupColor, value, UpdateUITheme); }
    public Color BackgroundColor { get => backgroundColor; set => Set(ref backgroundColor, value, UpdateUITheme); }
    public Color AccentColor { get => accentColor; set => Set(ref accentColor, value, UpdateUITheme); }
    public Color HoverBackgroundColor { get => hoverBackgroundColor; set => hoverBackgroundColor = value; }
    public Color HoverAccentColor { get => hoverAccentColor; set => hoverAccentColor = value; }
    public double FileListHeight { get => mainFileExplorer.Height; set => mainFileExplorer.Height = value; }

    /// <summary>
    /// Keeps the header row in step with the entry rows: toggling the extra column also copies the
    /// theme's column definitions onto the header grid.
    /// </summary>
    public bool HasOptionalGrid
    {
        get => FileEntryTheme.HasOptionalGrid;
        set
        {
            FileEntryTheme.HasOptionalGrid = value;
            ExtraColumnTitle.IsVisible = value;
            gridRow2.ColumnDefinitions = FileEntryTheme.ColumnDefinitions;
        }
    }
    public bool GroupSelected
    {
        get => mainFileExplorer.GroupSelected;
        set => mainFileExplorer.GroupSelected = value;
    }
    /// <summary>
    /// The sort icons get their animations rebuilt with the new duration, then every column is
    /// refreshed, so a changed duration shows at once.
    /// </summary>
    public int IconTransitionDuration
    {
        get => FileEntryTheme.IconTransitionDuration;
        set
        {
            FileEntryTheme.IconTransitionDuration = value;
            AddAnimationToImage(SortDateModifiedIcon);
            AddAnimationToImage(SortDateCreatedIcon);
            AddAnimationToImage(SortNameIcon);
            UpdateAllColumn();
        }
    }

    /// <summary>
    /// Both lists are recomputed from the inner list on each read rather than cached here.
    /// </summary>
    public List<StorageInterface.DirectoryListItem> SelectedItems => this.mainFileExplorer.SelectedItems();
    public List<FileEntry> SelectedFileEntry => this.mainFileExplorer.SelectedFileEntry();

    public bool IsFilterOptionVisible
    {
        get => this.filterGroup.IsVisible;
        set => this.filterGroup.IsVisible = value;
    }

    public string BackButtonToolTip { get => backButtonToolTip; set => Set(ref backButtonToolTip, value, UpdateToolTip); }
    public string ForwardButtonToolTip { get => forwardButtonToolTip; set => Set(ref forwardButtonToolTip, value, UpdateToolTip); }
    public string FolderUpButtonToolTip { get => folderUpButtonToolTip; set => Set(ref folderUpButtonToolTip, value, UpdateToolTip); }
    public string RefreshListButtonToolTip { get => refreshListButtonToolTip; set => Set(ref refreshListButtonToolTip, value, UpdateToolTip); }
    public string CreateNewFolderToolTip { get => createNewFolderToolTip; set => Set(ref createNewFolderToolTip, value, UpdateToolTip); }
    public string FilterToolTip { get => filterToolTip; set => Set(ref filterToolTip, value, UpdateToolTip); }
    public string FilterOptionsToolTip { get => filterOptionsToolTip; set => Set(ref filterOptionsToolTip, value, UpdateToolTip); }
    /// <summary>
    /// Reapplies every tooltip at once whenever any one of the seven texts changes.
    /// </summary>
    private void UpdateToolTip()
    {
        QuickUpdateToolTip(this.backButton, this.BackButtonToolTip);
        QuickUpdateToolTip(this.forwardButton, this.ForwardButtonToolTip);
        QuickUpdateToolTip(this.upButton, this.FolderUpButtonToolTip);
        QuickUpdateToolTip(this.reloadButton, this.RefreshListButtonToolTip);
        QuickUpdateToolTip(this.newFolderButton, this.CreateNewFolderToolTip);
        QuickUpdateToolTip(this.filterButton, this.FilterToolTip);
        QuickUpdateToolTip(this.filterOptionsButton, this.FilterOptionsToolTip);
    }
    /// <summary>
    /// A 700 ms first delay and no delay between tips let the user sweep across the toolbar after
    /// one tip shows; ShowOnDisabled keeps tips visible on buttons that are switched off.
    /// </summary>
    private void QuickUpdateToolTip(Control control, string tip)
    {
        ToolTip.SetTip(control, tip);
        ToolTip.SetShowOnDisabled(control, true);
        ToolTip.SetShowDelay(control, 700);
        ToolTip.SetBetweenShowDelay(control, 0);
    }

    public Func<FileEntry, bool> NegativeFilter { get => negativeFilter; set => Set(ref negativeFilter, value, UpdateFilter); }

    /// <summary>
    /// Replaces all filter checkboxes. Each checkbox refreshes the toggle button and re-runs
    /// UpdateFilter when it is clicked. Building the list does not itself re-filter; it only
    /// restyles the new checkboxes.
    /// </summary>
    public void UpdateFilterList(List<(string header, string hoverText, Func<FileEntry, bool> filter, bool isChecked)> filterOptionList)
    {
        this.filterOptionsListPanel.Children.Clear();

        foreach ((var header, var hoverText, var filter, bool startState) in filterOptionList)
        {
            var checkboxGroup = new CheckboxItem(header, hoverText, filter);
            checkboxGroup.IsChecked = startState;
            this.filterOptionsListPanel.Children.Add(checkboxGroup);

            checkboxGroup.IsCheckedChanged += (s, e) =>
            {
                this.UpdateFilterToggleButtonUI();
                this.UpdateFilter();
            };
        }

        UpdateFilterListUI();
    }
    /// <summary>
    /// Copies the current theme onto every checkbox; the panel is expected to hold only
    /// CheckboxItem children, as UpdateFilterList adds them.
    /// </summary>
    private void UpdateFilterListUI()
    {
        foreach (CheckboxItem child in this.filterOptionsListPanel.Children)
        {
            child.TransitionDuration = this.FileEntryTheme.IconTransitionDuration;

            child.TextColor = this.FileEntryTheme.PrimaryTextColor;
            child.HoverTextColor = this.FileEntryTheme.SecondaryTextColor;
            child.CheckColor = this.FileEntryTheme.CheckmarkSelectedColor;
            child.UncheckColor = this.FileEntryTheme.CheckmarkUnselectedColor;
            child.HoverColor = this.hoverAccentColor;
        }
    }

    /// <summary>
    /// Builds one predicate for the list: search match AND type match AND NOT NegativeFilter.
    /// completeFilter captures the variables searchFilter and typeFilter, not their values, so
    /// reassigning them below still changes what completeFilter does.
    /// </summary>
    private void UpdateFilter()
    {
        Func<FileEntry, bool> searchFilter = x => true;
        Func<FileEntry, bool> typeFilter = x => true;
        Func<FileEntry, bool> completeFilter = x => searchFilter(x) && typeFilter(x) && !NegativeFilter(x);

        if (!string.IsNullOrEmpty(this.searchBox.Text))
        {
            // Reads searchBox.Text each time the predicate runs, not the text at build time.
            searchFilter = x => SearchFilter(x, this.searchBox.Text);
        }

        // With filtering off, typeFilter stays as accept-all, so the checkbox choices are skipped
        // entirely.
        if (!isFilterActive)
        {
            this.mainFileExplorer.Filter = completeFilter;
            return;
        }

        List<Func<FileEntry, bool>> filterList = new List<Func<FileEntry, bool>>();
        foreach (CheckboxItem child in this.filterOptionsListPanel.Children)
        {
            if (child.IsChecked)
            {
                filterList.Add(child.Filter);
            }
        }

        if (filterList.Count > 0)
        {
            // Checked options are ORed: an entry passes if any one of them accepts it. With
            // nothing checked, typeFilter stays accept-all rather than hiding everything.
            typeFilter = x =>
            {
                foreach (var filter in filterList)
                {
                    if (filter(x))
                    {
                        return true;
                    }
                }
                return false;
            };
        }

        this.mainFileExplorer.Filter = completeFilter;
    }

    public List<(Func<List<FileEntry>, bool> Condition, Func<List<FileEntry>, MenuFlyout> Execution)> ContextMenuInstructions
    {
        get => this.mainFileExplorer.ContextMenuInstructions; set
        {
            // Rejects a list containing any null condition or execution before it is stored, so
            // the inner list never receives half-valid instructions.
            foreach ((var condition, var execution) in value)
            {
                if (execution == null || condition == null)
                {
                    throw new Exception($"Context menu instructions must not contain null conditions or executions");
                }
            }
            this.mainFileExplorer.ContextMenuInstructions = value;
        }
    }

    public List<(Func<FileEntry, Task<bool>> condition, Action<FileEntry> execution)>? AdditionalFileOperations
    {
        get => additionalFileOperations;
        set
        {
            // A null assignment becomes an empty list, so the list is never handed a null
            // operation set.
            value ??= new List<(Func<FileEntry, Task<bool>>, Action<FileEntry>)>();
            foreach ((var condition, var execution) in value)
            {
                if (execution == null || condition == null)
                {
                    throw new Exception($"Context menu instructions must not contain null conditions or executions");
                }
            }
            additionalFileOperations = value;

            // Operations run as entries are loaded, so the whole cache is dropped. A reload
            // follows only if a storage interface is already attached.
            this.mainFileExplorer.ClearCash();
            if (this.storageInterface is not null)
            {
                this.RefreshList();
            }
        }
    }

    /// <summary>
    /// Registers three internal operations: a video icon, an ffmpeg log icon, and rename wiring
    /// whose condition accepts every entry.
    /// </summary>
    private void LoadInternalAdditionalFileOperations()
    {
        internalAdditionalFileOperations = new List<(Func<FileEntry, bool>, Action<FileEntry>)>();

        Func<FileEntry, bool> checkCondition = checkFfmpegCondition;
        Action<FileEntry> checkExecution = checkFfmpegExecution;
        internalAdditionalFileOperations.Add((checkCondition, checkExecution));

        Func<FileEntry, bool> infoCondition = infoFfmpegCondition;
        Action<FileEntry> infoExecution = infoFfmpegExecution;
        internalAdditionalFileOperations.Add((infoCondition, infoExecution));

        internalAdditionalFileOperations.Add((entry => true, ConfigureRenameEvents));
    }

    /// <summary>
    /// Path geometry strings assigned as entry icon data by the two executions below.
    /// </summary>
    private const string videoFileSVG = "M2,2 L14,2 L14,18 L2,18 Z M16,6 L22,3 L22,17 L16,14 Z";
    private const string ffmpegLogSVG = "M10,0 A10,10 0 1 1 9.99,0 Z M9,4 L11,4 L11,6 L9,6 Z M9,8 L11,8 L11,16 L9,16 Z";

    // Videos ffmpeg reads, and the .log files ffmpeg writes
    private bool checkFfmpegCondition(FileEntry entry)
        => !entry.Item.IsDirectory && Once.VideoAnalyser.UI.Core.DialogService.VideoInputSupportedFormatList.Contains(Path.GetExtension(entry.Item.Path.Name).TrimStart('.').ToLowerInvariant());

    private void checkFfmpegExecution(FileEntry entry) => entry.IconImageData = videoFileSVG;

    /// <summary>
    /// Matches files whose name begins with "ffmpeg" and ends with ".log", e.g. "ffmpeg_run.log";
    /// the comparison is case-sensitive.
    /// </summary>
    private bool infoFfmpegCondition(FileEntry entry)
        => !entry.Item.IsDirectory && entry.Item.Path.Name.StartsWith("ffmpeg") && entry.Item.Path.Name.EndsWith(".log");

    private void infoFfmpegExecution(FileEntry entry) => entry.IconImageData = ffmpegLogSVG;
    #endregion

    public StorageInterfaces.StoragePath CurrentLocation => this.currentLocation;

    public async Task LoadStorageInterface(StorageInterfaces.StorageInterface Interface)
    {
        // Starts at the root, given as an empty path, with fresh history. The control is
        // re-enabled because recovery at the root disables it.
        this.storageInterface = Interface;
        this.currentLocation = new StorageInterfaces.StoragePath("");
        NavigationHistory_Reset();
        this.IsEnabled = true;

        this.mainFileExplorer.ClearCash();
        await this.LoadStoragePath(currentLocation, false);
    }

    /// <summary>
    /// Overrite the current folder and display the items in that directory
    /// </summary>
    private async Task LoadStoragePath(StorageInterfaces.StoragePath newPath, bool addHistory, bool invalidateCash = true, bool recoveryMode = false)
    {
        activelyLoadingFileList = true;
        bool isSameFolder = this.currentLocation == newPath;
        this.hasCash = !invalidateCash;

        this.searchBox.Text = string.Empty;
        this.currentLocation = newPath;

        if (!await this.storageInterface.DirectoryExists(newPath))
        {
            // Outside recovery, a missing folder is reported and recovery begins. Inside recovery,
            // the exception tells RecursiveRecovery to try one level higher.
            if (!recoveryMode)
            {
                this.FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(newPath.ToString())));
                RecursiveRecovery();
                return;
            }
            throw new Exception();
        }

        // The list is hidden while it is filled and shown only after a load that completes.
        this.mainFileExplorer.IsVisible = false;

        await this.mainFileExplorer.LoadList(this.storageInterface.DirectoryList(this.currentLocation), this.currentLocation, this.additionalFileOperations, this.internalAdditionalFileOperations, this.cts);

        // If loading was cancelled through cts, the view steps up to the parent folder instead of
        // showing a partial list.
        if (cts.IsCancellationRequested)
        {
            this.MoveFolderUp(false);
            return;
        }

        this.mainFileExplorer.IsVisible = true;

        // Reloading the same folder, e.g. a refresh, adds no duplicate history entry.
        if (addHistory && !isSameFolder)
        {
            NavigationHistory_AddAction(this.currentLocation);
        }

        EndProgressBar();
        UpdateCurrentLocation();

        UpdateNavigationButtons();

        this.Focus();
    }

    /// <summary>
    /// Renaming is a move inside the same directory. A source that has gone missing is reported and
    /// the view refreshed. An existing target throws before anything moves. A move that leaves no
    /// target raises GenericError, and the list is then resynced.
    /// </summary>
    public async Task RenameFileEntry(FileEntry item, string newName)
    {
        StorageInterfaces.StoragePath path = item.Item.Path;
        StorageInterfaces.StoragePath dir = path.Directory;
        bool IsDirectory = item.Item.IsDirectory;
        if (IsDirectory && !await this.storageInterface.DirectoryExists(item.Item.Path) ||
            !IsDirectory && !await this.storageInterface.FileExists(item.Item.Path, cts.Token))
        {
            FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(item.Item.Path.ToString())));
            await this.RefreshList();
            return;
        }

        StorageInterfaces.StoragePath newPath = dir.Append(newName);
        if (IsDirectory && await this.storageInterface.DirectoryExists(newPath) ||
            !IsDirectory && await this.storageInterface.FileExists(newPath)) throw new Exception();
        else
        {
            if (IsDirectory) await this.storageInterface.DirectoryMove(item.Item.Path, newPath);
            else await this.storageInterface.FileMove(item.Item.Path, newPath);
        }
        if (IsDirectory && !await this.storageInterface.DirectoryExists(newPath) ||
            !IsDirectory && !await this.storageInterface.FileExists(newPath)) GenericError?.Invoke(this, new ErrorEventArgs(new Exception()));

        await this.RefreshListPartial();
    }

    /// <summary>
    /// Drops the cache for the current folder only. The scroll offset is saved and restored, so the
    /// user keeps their place after a full reload.
    /// </summary>
    public async Task RefreshList()
    {
        this.mainFileExplorer.ClearCash(this.currentLocation);
        var temp = this.mainFileExplorer.ScrollOffset;
        await this.LoadStoragePath(this.currentLocation, false);
        this.mainFileExplorer.ScrollOffset = temp;
    }

    /// <summary>
    /// Tries an incremental sync first; changedPath lets the list narrow what it compares. When
    /// SyncList reports failure, a full RefreshList runs instead.
    /// </summary>
    public async Task RefreshListPartial(StorageInterfaces.StoragePath? changedPath = null)
    {
        if (!await this.storageInterface.DirectoryExists(this.currentLocation))
        {
            this.FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(this.currentLocation.ToString())));
            await RecursiveRecovery();
            return;
        }

        activelyLoadingFileList = true;
        bool synced = await this.mainFileExplorer.SyncList(this.storageInterface.DirectoryList(this.currentLocation), this.currentLocation, this.additionalFileOperations, this.internalAdditionalFileOperations, cts, changedPath);
        activelyLoadingFileList = false;
        if (!synced)
        {
            await this.RefreshList();
        }
    }

    /// <summary>
    /// Does nothing at the root. recoveryMode is passed through so a missing parent throws instead
    /// of starting another recovery.
    /// </summary>
    private async Task MoveFolderUp(bool addHistory, bool recoveryMode = false)
    {
        if (this.currentLocation.IsRoot)
        {
            return;
        }

        await this.LoadStoragePath(this.currentLocation.Directory, addHistory, recoveryMode: recoveryMode);
    }

    /// <summary>
    /// Picks the first free name: "New folder", then "New folder (2)", "New folder (3)" and so on;
    /// "(1)" is never used. After creation and a resync, the new entry is scrolled into view and
    /// put into rename mode.
    /// </summary>
    public async Task CreateNewFolder()
    {
        if (!await this.storageInterface.DirectoryExists(this.currentLocation))
        {
            this.FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(this.currentLocation.ToString())));
            await RecursiveRecovery();
            return;
        }

        string newFolderName = "New folder";
        int iterration = 1;

        StorageInterfaces.StoragePath newFolder = this.currentLocation.Append(newFolderName);
        while (await this.storageInterface.DirectoryExists(newFolder))
        {
            iterration++;
            newFolderName = "New folder (" + iterration.ToString() + ")";
            newFolder = this.currentLocation.Append(newFolderName);
        }

        try
        {
            await this.storageInterface.DirectoryCreate(newFolder);
        }
        catch (Exception ex)
        {
            this.GenericError?.Invoke(this, new ErrorEventArgs(ex));
            return;
        }

        await RefreshListPartial();

        var entry = this.mainFileExplorer.FindEntryByPath(newFolder);
        if (entry == null) return;

        this.mainFileExplorer.ScrollEntryIntoView(entry);
        entry.ActivateRename();
    }

    /// <summary>
    /// Segment-wise prefix test: "a/b" is a prefix of "a/b/c", equal paths count as prefixes, and
    /// an empty source is a prefix of every path.
    /// </summary>
    private bool IsPathPrefixOf(StorageInterfaces.StoragePath source, StorageInterfaces.StoragePath destination)
    {
        if (source.Segments.Count > destination.Segments.Count) return false;
        for (int i = 0; i < source.Segments.Count; i++)
        {
            if (source.Segments[i] != destination.Segments[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the segments of child after parent, e.g. parent "a/b" and child "a/b/c/d" give
    /// "c/d"; throws when parent is not a prefix of child.
    /// </summary>
    private StorageInterfaces.StoragePath GetRelativePath(StorageInterfaces.StoragePath parent, StorageInterfaces.StoragePath child)
    {
        StorageInterfaces.StoragePath result = new StorageInterfaces.StoragePath("");
        if (!IsPathPrefixOf(parent, child)) throw new Exception();
        for (int i = parent.Segments.Count; i < child.Segments.Count; i++)
        {
            result = result.Append(child.Segments[i]);
        }
        return result;
    }

    /// <summary>
    /// Finds a free name in destination. A ".gz" suffix takes the extension before it too:
    /// "report.tar.gz" keeps ".tar.gz" and becomes "report (2).tar.gz" on a clash. addTimeStamp
    /// inserts "-yyyyMMdd_HHmmss" before the extension. taken holds paths already claimed in the
    /// same batch that are not yet on storage. Folders are checked only against folders and files
    /// only against files. An empty name returns empty.
    /// </summary>
    public static async Task<string> AlternativeName(StorageInterface storage, string sourceName, bool isDirectory, StoragePath destination, bool addTimeStamp, HashSet<StoragePath>? taken = null)
    {
        if (string.IsNullOrEmpty(sourceName))
            return string.Empty;

        // Folders keep their whole name; "a.b" as a folder name gets no extension split.
        string ext = isDirectory ? "" : Path.GetExtension(sourceName);
        if (string.Equals(ext, ".gz", StringComparison.OrdinalIgnoreCase))
            ext = Path.GetExtension(Path.GetFileNameWithoutExtension(sourceName)) + ext;

        string itemName = sourceName.Substring(0, sourceName.Length - ext.Length);

        if (addTimeStamp)
            itemName = itemName + "-" + DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss");

        int iteration = 1;
        string newName = itemName + ext;
        StoragePath newItem = destination.Append(newName);

        while ((taken != null && taken.Contains(newItem)) ||
            (await storage.DirectoryExists(newItem) && isDirectory) ||
            (await storage.FileExists(newItem) && !isDirectory))
        {
            iteration++;
            newName = itemName + " (" + iteration.ToString() + ")" + ext;
            newItem = destination.Append(newName);
        }

        return newName;
    }

    /// <summary>
    /// Climbs toward the root until a folder loads. Example: with "a/b/c" and "a/b" gone, the first
    /// step loads "a/b", which throws in recovery mode with currentLocation already "a/b". The
    /// catch recurses and loads "a". Reaching the root disables the control and raises
    /// InvalidStorageInterface. History is reset after a successful climb, since its entries may
    /// point into removed folders.
    /// </summary>
    private async Task RecursiveRecovery()
    {
        this.mainFileExplorer.ClearCash();
        try
        {
            if (this.currentLocation.IsRoot)
            {
                this.IsEnabled = false;
                this.InvalidStorageInterface?.Invoke(this, new ErrorEventArgs(new Exception(this.storageInterface.GetName())));
                return;
            }
            await this.MoveFolderUp(false, recoveryMode: true);
        }
        catch
        {
            await RecursiveRecovery();
        }
        NavigationHistory_Reset();
    }

    /// <summary>
    /// Does nothing with an empty selection or a declined dialog. The deletions run on a worker
    /// thread behind the progress bar, then the list is resynced.
    /// </summary>
    public async Task DeleteSelected()
    {
        var itemList = this.mainFileExplorer.SelectedItems();

        if (itemList.Count == 0) return;

        if (!await ConfirmDeleteDialog(itemList)) return;

        StartProgressBar(DeleteStatusText);
        await Task.Run(async () => { await DeleteSelected(itemList); }, cts.Token);
        EndProgressBar();

        await RefreshListPartial();
    }

    /// <summary>
    /// Counts three outcomes per item: already missing, deletion threw, and still present after
    /// deletion. A failure is counted and the loop continues, so one bad item does not stop the
    /// rest.
    /// </summary>
    private async Task DeleteSelected(List<StorageInterface.DirectoryListItem> itemList)
    {
        int missing = 0;
        int notDeleted = 0;
        int errorDeleting = 0;
        foreach (var item in itemList)
        {
            bool isDirectory = item.IsDirectory;
            if (isDirectory && !await this.storageInterface.DirectoryExists(item.Path) ||
                !isDirectory && !await this.storageInterface.FileExists(item.Path)) missing++;
            else
            {
                try
                {
                    if (isDirectory) await this.storageInterface.DirectoryDelete(item.Path, true);
                    else await this.storageInterface.FileDelete(item.Path);
                }
                catch { errorDeleting++; continue; }
                if (isDirectory && await this.storageInterface.DirectoryExists(item.Path) ||
                    !isDirectory && await this.storageInterface.FileExists(item.Path)) notDeleted++;
            }
        }

        // This method runs inside Task.Run, so the summary event is posted to the UI thread. It
        // fires only if at least one item went wrong.
        if (missing != 0 || notDeleted != 0 || errorDeleting != 0)
            Dispatcher.UIThread.Post(() => this.FileNotDeleted?.Invoke(this, new ErrorEventArgs(new Exception($"missing {missing}\nerror {errorDeleting}\nnot deleted {notDeleted}"))));
    }
}
