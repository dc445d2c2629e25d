/*
 * Builds the file explorer control's visual tree, its default theme, texts and icon data, and
 * keeps the back/forward navigation history. The constructor creates the list control first, then
 * builds the header and list layout, applies the filter, seeds the history with the current
 * location and registers keyboard shortcuts, key and swipe handlers; the control then starts
 * disabled. Navigation keeps one list of paths plus an index into it, which
 * NavigationHistory_AddAction, NavigationHistory_Undo and NavigationHistory_Redo move together.
 * ShowAllFiles loads every item below the current location through a cancellable async stream and
 * caches the result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using StorageInterfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Metadata;
using Avalonia.Media.TextFormatting;
using ReactiveUI;
using Splat;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using StorageInterface = StorageInterfaces.StorageInterface;

namespace FileExplorer
{
	public partial class FileExplorer_ : UserControl
    {
        //Builder
        public FileExplorer_()
        {
            // The list control must exist before LoadUI, which wires its events and places it in
            // the grid, and before NavigationHistory_Reset, which calls its ClearCash.
            mainFileExplorer = new FileExplorerList();
            LoadInternalAdditionalFileOperations();
            LoadUI();
            // The extra file operations start as an empty list here, after the UI is built;
            // ShowAllFiles later passes this list to LoadList.
            additionalFileOperations = new List<(Func<FileEntry, Task<bool>> CanUse, Action<FileEntry> OpenFileTask)>();

            UpdateFilter();
            // Seeds the history with the initial currentLocation, which leaves historyIndex at 0
            // with a single entry.
            NavigationHistory_Reset();
            RegisterShortcuts();
            
            Focusable = true;

            // The lambda awaits FileExplorer_KeyDown, so the event handler returns to Avalonia at
            // the first await inside that method.
            KeyDown +=  async (s, e) => await FileExplorer_KeyDown(s, e);
            PointerWheelChanged += OnPointerWheelSwipe;

	        // The control is disabled at first and takes no input until IsEnabled is set to true.
	        IsEnabled = false;
        }

        //Theme
        private Color primaryTextColor = Colors.Black;
        private Color secondaryTextColor = Colors.Gray;
        private Color popupColor = Colors.Gray;
        /// <summary>
        /// Color.Parse reads the hex string as an RGB colour with full opacity, since no alpha
        /// digits are given.
        /// </summary>
        private Color backgroundColor = Color.Parse("#DBDBDB");
        private Color accentColor = Color.Parse("#00BBFF");
        /// <summary>
        /// Transparent by default, so hover states show no tint until these are changed.
        /// </summary>
        private Color hoverBackgroundColor = Colors.Transparent;
        private Color hoverAccentColor = Colors.Transparent;
        /// <summary>
        /// Default English tool-tip texts for the header buttons.
        /// </summary>
        private string backButtonToolTip = "Navigate back";
        private string forwardButtonToolTip = "Navigate forward";
        private string folderUpButtonToolTip = "Navigate folder up";
        private string refreshListButtonToolTip = "Refresh list";
        private string createNewFolderToolTip = "Create new folder";
        private string filterToolTip = "Filter";
        private string filterOptionsToolTip = "Filter options";

        //SearchBar
        public Func<FileEntry, string, bool> SearchFilter { get; set; } = (x,s) => x.DisplayName.Contains(s, StringComparison.InvariantCultureIgnoreCase);
        /// <summary>
        /// The default returns false for every entry, so it matches nothing.
        /// </summary>
        private Func<FileEntry, bool> negativeFilter = x => false;

        //NavigationHistory
        private CancellationTokenSource cts = new();
        /// <summary>
        /// Starts as a path with one empty segment, which becomes the first history entry.
        /// </summary>
        private StoragePath currentLocation = new StoragePath(new string[] { "" });
        /// <summary>
        /// Index of the current entry in navigationHistory; -1 means no entry yet, and
        /// NavigationHistory_AddAction then clears the list before adding.
        /// </summary>
        private int historyIndex = -1; //gibt wie viele rückschritte es noch vorhanden sind

        //FileExplorer
        public Action<FileEntry> OpenFile { get; set; } = item => { };
        /// <summary>
        /// Both confirmation callbacks approve by default, returning true without showing anything,
        /// until the host assigns its own dialog.
        /// </summary>
        public Func<IReadOnlyList<StorageInterface.DirectoryListItem>, Task<bool>> ConfirmDeleteDialog { get; set; } = async (list) => { return true; };
        public Func<IReadOnlyList<StorageInterface.DirectoryListItem>, Task<bool>> ConfirmMoveToTrashDialog { get; set; } = async (list) => { return true; };

        //SVG Icons
        private string leftArrowSVGData = "M0.29305419 5.2811127C-0.097684734 5.6745028 -0.097684734 6.3123145 0.29305419 6.7057042L5.245522 11.691774C5.636261 12.085165 6.269774 12.085165 6.6605129 11.691774C7.0512519 11.298385 7.0512519 10.660573 6.6605129 10.267183L3.3776028 6.9624681L13.996702 6.9633083C16.207056 6.9633083 17.998901 8.7673111 17.998901 10.992661C17.998901 11.548999 18.446861 12 18.999451 12C19.552038 12 20 11.548999 20 10.992661C20 7.6546359 17.312233 4.9486318 13.996702 4.9486318L3.4536445 4.9477916L6.6605129 1.7196341C7.0211949 1.3565048 7.0489397 0.78511119 6.7437472 0.38994122L6.6605129 0.29504257C6.269774 -0.098347522 5.636261 -0.098347522 5.245522 0.29504257L0.29305419 5.2811127Z";
        /// <summary>
        /// Vector path data for the header icons, kept as strings and turned into images when the
        /// UI is built.
        /// </summary>
        private string rightArrowSVGData = "M19.707,5.379C20.098,5.773 20.098,6.411 19.707,6.804L14.754,11.79C14.364,12.184 13.73,12.184 13.339,11.79C12.949,11.397 12.949,10.759 13.339,10.366L16.622,7.061L6.003,7.062C3.793,7.062 2.001,8.866 2.001,11.091C2.001,11.647 1.553,12.098 1.001,12.098C0.448,12.098 0,11.647 0,11.091C0,7.753 2.688,5.047 6.003,5.047L16.546,5.046L13.339,1.818C12.979,1.455 12.951,0.883 13.256,0.488L13.339,0.393C13.73,0 14.364,0 14.754,0.393L19.707,5.379Z";
        private string folderUpSVGData = "M5.2811127 0.29305419C5.6745028 -0.097684734 6.3123145 -0.097684734 6.7057042 0.29305419L11.691774 5.245522C12.085165 5.636261 12.085165 6.269774 11.691774 6.6605129C11.298385 7.0512519 10.660573 7.0512519 10.267183 6.6605129L6.9624681 3.3776028L6.9633083 13.996702C6.9633083 16.207056 8.7673111 17.998901 10.992661 17.998901C11.548999 17.998901 12 18.446861 12 18.999451C12 19.552038 11.548999 20 10.992661 20C7.6546359 20 4.9486318 17.312233 4.9486318 13.996702L4.9477916 3.4536445L1.7196341 6.6605129C1.3565048 7.0211949 0.78511119 7.0489397 0.38994122 6.7437472L0.29504257 6.6605129C-0.098347522 6.269774 -0.098347522 5.636261 0.29504257 5.245522L5.2811127 0.29305419Z";
        private string refreshSVGData = "M8.6146145 17.772512L8.8022957 17.777779L11.197704 17.777779C12.835876 17.777779 14.191534 16.580172 14.45404 14.999668L16.672548 14.999786C16.395313 17.812086 14.052245 20 11.197704 20L10.930637 19.99987C10.924911 20 10.919172 20 10.913425 20L9.8268318 20L8.8022957 20C5.7608204 20 3.3 17.516144 3.3 14.439688L3.3 10.845L1.8778175 12.228725C1.4789248 12.631647 0.84989482 12.660427 0.41812545 12.315065L0.32218254 12.228725C-0.10739418 11.794809 -0.10739418 11.091292 0.32218254 10.657376L3.6221826 7.3240433C4.0517592 6.8901272 4.7482409 6.8901272 5.1778173 7.3240433L8.4778175 10.657376C8.9073944 11.091292 8.9073944 11.794809 8.4778175 12.228725C8.0482407 12.662641 7.3517594 12.662641 6.9221826 12.228725L5.5 10.845L5.5 14.439688C5.5 16.22473 6.8754826 17.674641 8.6146145 17.772512ZM11.385386 2.2274885L11.197704 2.2222223L9.0865746 2.2222223L8.8022957 2.2222223C7.1641235 2.2222223 5.808466 3.4198275 5.5459609 5.0003319L3.327451 5.0002131C3.6046863 2.1879139 5.9477549 0 8.8022957 0L9.8268318 0L10.913425 0L11.197704 0C14.23918 0 16.700001 2.4838555 16.700001 5.5603123L16.698999 9.1529999L18.122183 7.771275C18.521074 7.3683529 19.150105 7.3395729 19.581875 7.6849346L19.677818 7.771275C20.107393 8.2051907 20.107393 8.9087076 19.677818 9.3426237L16.377817 12.675957C15.94824 13.109873 15.25176 13.109873 14.822183 12.675957L11.522182 9.3426237C11.092606 8.9087076 11.092606 8.2051907 11.522182 7.771275C11.951759 7.337359 12.648241 7.337359 13.077818 7.771275L14.499 9.1529999L14.5 5.5603123C14.5 3.7752712 13.124517 2.3253598 11.385386 2.2274885Z";
        private string newFolderSVGData = "M5.5,0C7.637,0 9.49,1.219 10.4,3L15.6,3C18.03,3 20,4.97 20,7.4L20,13.6C20,16.03 18.03,18 15.6,18L4.4,18C1.97,18 0,16.03 0,13.6L0,7.4C0,7.265 0.006,7.132 0.018,7L0.018,4C0.22,1.757 2.105,0 4.4,0L5.5,0ZM10,6C9.624,6 9.28,6.211 9.109,6.546C9,6.76 9,7.04 9,7.6L9,9.5L7.6,9.5C7.04,9.5 6.264,9.501 6.05,9.61C5.715,9.781 5.5,10.124 5.5,10.5C5.5,10.876 5.715,11.219 6.05,11.39C6.264,11.499 7.04,11.5 7.6,11.5L9,11.5L9,13.4C9,13.96 9,14.24 9.109,14.454C9.28,14.789 9.624,15 10,15C10.376,15 10.72,14.789 10.891,14.454C11,14.24 11,13.96 11,13.4L11,11.5L12.4,11.5C12.96,11.5 13.736,11.499 13.95,11.39C14.285,11.219 14.5,10.876 14.5,10.5C14.5,10.124 14.285,9.781 13.95,9.61C13.736,9.501 12.96,9.5 12.4,9.5L11,9.5L11,7.6C11,7.04 11,6.76 10.891,6.546C10.72,6.211 10.376,6 10,6Z";
        private string searchIconSVGData = "M11.091,2C16.112,2 20.182,6.07 20.182,11.091C20.182,13.274 19.412,15.278 18.129,16.845L21.734,20.448C22.089,20.803 22.089,21.379 21.734,21.734C21.378,22.089 20.803,22.089 20.447,21.734L16.844,18.131C15.277,19.413 13.274,20.182 11.091,20.182C6.07,20.182 2,16.112 2,11.091C2,6.07 6.07,2 11.091,2ZM11,4C7.134,4 4,7.134 4,11C4,14.866 7.134,18 11,18C14.866,18 18,14.866 18,11C18,7.134 14.866,4 11,4Z";
        private string filterSVGData = "M3 0C3.5522847 0 4 0.44771525 4 1L4 9C4 9.0565548 3.9953051 9.1120138 3.986284 9.166007C5.1580439 9.5730505 6 10.6882 6 12C6 13.3118 5.1580439 14.42695 3.9850473 14.834535C3.9953051 14.887986 4 14.943445 4 15L4 19C4 19.552284 3.5522847 20 3 20C2.4477153 20 2 19.552284 2 19L2 15C2 14.943445 2.0046949 14.887986 2.013716 14.833993C0.8419562 14.42695 0 13.3118 0 12C0 10.6882 0.8419562 9.5730505 2.0149527 9.1654654C2.0046949 9.1120138 2 9.0565548 2 9L2 1C2 0.44771525 2.4477153 0 3 0ZM3 11C2.4477153 11 2 11.447715 2 12C2 12.552285 2.4477153 13 3 13C3.5522847 13 4 12.552285 4 12C4 11.447715 3.5522847 11 3 11ZM10 0C10.552285 0 11 0.44771525 11 1L11 3C11 3.056555 10.995305 3.1120136 10.986284 3.166007C12.158044 3.5730503 13 4.6882005 13 6C13 7.3058825 12.165623 8.4168854 11.0009 8.8289757L11 19C11 19.552284 10.552285 20 10 20C9.4477148 20 9 19.552284 9 19L9.0000887 8.8293257C7.8348503 8.4175148 7 7.306252 7 6C7 4.6882005 7.8419561 3.5730503 9.0149527 3.1654654C9.0046949 3.1120136 9 3.056555 9 3L9 1C9 0.44771525 9.4477148 0 10 0ZM10 5C9.4477148 5 9 5.4477153 9 6C9 6.5522847 9.4477148 7 10 7C10.552285 7 11 6.5522847 11 6C11 5.4477153 10.552285 5 10 5ZM17 0C17.552284 0 18 0.44771525 18 1L18.0009 11.171024C19.165623 11.583115 20 12.694118 20 14C20 15.3118 19.158043 16.42695 17.985046 16.834534C17.995306 16.887987 18 16.943445 18 17L18 19C18 19.552284 17.552284 20 17 20C16.447716 20 16 19.552284 16 19L16 17C16 16.943445 16.004694 16.887987 16.013716 16.833992C14.841956 16.42695 14 15.3118 14 14C14 12.693748 14.83485 11.582485 16.00009 11.170674L16 1C16 0.44771525 16.447716 0 17 0ZM17 13C16.447716 13 16 13.447715 16 14C16 14.552285 16.447716 15 17 15C17.552284 15 18 14.552285 18 14C18 13.447715 17.552284 13 17 13Z";
        private string filterOptionsSVGData = "M68.938,87.556C63.115,83.858 61.389,76.127 65.087,70.303C68.786,64.479 76.517,62.754 82.34,66.452L166.643,119.989L249.637,67.721C255.475,64.044 263.199,65.799 266.876,71.637C270.552,77.474 268.797,85.199 262.96,88.875L173.277,145.356C169.192,147.929 163.99,147.919 159.915,145.331L68.938,87.556Z";
        /// <summary>
        /// Layout sizes in device-independent pixels; buttonHeight also sets the height of the
        /// first header row.
        /// </summary>
        private readonly double buttonCornerRadius = 12;
        private readonly double buttonBorderThickness = 1;
        private readonly double buttonWidth = 44;
        private readonly double buttonHeight = 40;
        private readonly double buttonCellCornerRadius = 12;
        private readonly double buttonGlyphSize = 20;
        private readonly double flyoutCornerRadius = 16;
        private readonly double flyoutPadding = 10;
        private readonly double flyoutMinWidth = 200;
        private string sortAZSVG = "M0.857,10.5C0.384,10.5 0,10.164 0,9.75C0,9.336 0.384,9 0.857,9L11.143,9C11.616,9 12,9.336 12,9.75C12,10.164 11.616,10.5 11.143,10.5L0.857,10.5ZM0.818,6C0.366,6 0,5.664 0,5.25C0,4.836 0.366,4.5 0.818,4.5L8.182,4.5C8.634,4.5 9,4.836 9,5.25C9,5.664 8.634,6 8.182,6L0.818,6ZM0.643,1.5C0.288,1.5 0,1.164 0,0.75C0,0.336 0.288,0 0.643,0L3.857,0C4.212,0 4.5,0.336 4.5,0.75C4.5,1.164 4.212,1.5 3.857,1.5L0.643,1.5Z";
        private string sortZASVG = "M0.857,0L11.143,0C11.616,0 12,0.336 12,0.75C12,1.164 11.616,1.5 11.143,1.5L0.857,1.5C0.384,1.5 0,1.164 0,0.75C0,0.336 0.384,0 0.857,0ZM0.818,4.5L8.182,4.5C8.634,4.5 9,4.836 9,5.25C9,5.664 8.634,6 8.182,6L0.818,6C0.366,6 0,5.664 0,5.25C0,4.836 0.366,4.5 0.818,4.5ZM0.643,9L3.857,9C4.212,9 4.5,9.336 4.5,9.75C4.5,10.164 4.212,10.5 3.857,10.5L0.643,10.5C0.288,10.5 0,10.164 0,9.75C0,9.336 0.288,9 0.643,9Z";
        /// <summary>
        /// Status texts for the progress overlay; ShowAllFiles passes ProcessingStatusText to
        /// StartProgressBar.
        /// </summary>
        public string CopyStatusText { get; set; } = "Copying...";
        public string MoveStatusText { get; set; } = "Moving...";
        public string DeleteStatusText { get; set; } = "Deleting...";
        public string ProcessingStatusText { get; set; } = "Processing...";
        string cancelIconSVGData = "M18.3 5.71a1 1 0 0 0-1.41 0L12 10.59 7.11 5.7A1 1 0 0 0 5.7 7.11L10.59 12l-4.9 4.89a1 1 0 1 0 1.41 1.41L12 13.41l4.89 4.9a1 1 0 0 0 1.41-1.41L13.41 12l4.9-4.89a1 1 0 0 0-.01-1.4z";

        private bool firstLoad = true;
        public string PathRootName { get; set; } = string.Empty;

        #region Events
        public bool ListenToKeyBoardInput { get; set; } = true;
        /// <summary>
        /// Keyboard shortcuts keyed by key plus modifiers, filled by RegisterShortcuts in the
        /// constructor; one action per combination.
        /// </summary>
        private Dictionary<(Key, KeyModifiers), Func<Task>> _shortcuts = new();
        private DateTime _lastSwipeNav = DateTime.MinValue;

        #endregion

        #region Methods
        //FileExplorer Methods

        public async Task ShowAllFiles()
        {
            // A finished recursive load stays cached, so later calls restore it through LoadCash
            // without enumerating the storage again or showing progress.
            if(hasCash)
            {
                mainFileExplorer.LoadCash();
                return;
            }
            try
            {
                // The overlay shows while the whole tree is streamed; the cts token can stop it
                // part way.
                StartProgressBar(ProcessingStatusText);
                await mainFileExplorer.LoadList(GetAllItemsRecursively(currentLocation), currentLocation, additionalFileOperations, internalAdditionalFileOperations, cts, showAllFiles: true);
                // A cancelled load can end without throwing, so this check turns cancellation into
                // an exception to reach the fallback below.
                if(cts.Token.IsCancellationRequested)
                {
                    throw new Exception();
                }
                // The cache is marked valid only after a load that ran to the end without
                // cancellation.
                hasCash = true;
            }
            catch
            {
                // On any failure or cancellation, the cache is marked invalid and RefreshList
                // reloads the list.
                hasCash = false;
                await RefreshList();
            }
            // Hides the overlay after either branch; the cached path returns early, before any
            // overlay was shown.
            progressBarBlock.IsVisible = false;
        }

        /// <summary>
        /// Wraps the internal recursive enumerator with cancellation: the registration clears
        /// activelyLoadingFileList when cts is cancelled, and the using disposes the registration
        /// once enumeration ends or the consumer stops early.
        /// </summary>
        private async IAsyncEnumerable<StorageInterface.DirectoryListItem> GetAllItemsRecursively(StoragePath storagePath)
        {
            using var reg = cts.Token.Register(() =>  activelyLoadingFileList = false);

            await foreach (var item in GetAllItemsRecursivelyInternal(storagePath))
            {
                // Checked before each item, so after cancellation at most the item being fetched
                // is dropped and the stream ends.
                if (cts.IsCancellationRequested)
                    yield break;

                yield return item;
            }
        }

        public void DeselectAll() => mainFileExplorer.DeselectAll(null);
        
        /// <summary>
        /// Starting from -1 makes NavigationHistory_AddAction clear the list and store
        /// currentLocation as entry 0. The method also clears the list cache, marks no load as
        /// active and ends the progress bar.
        /// </summary>
        private void NavigationHistory_Reset()
        {
            historyIndex = -1;
            activelyLoadingFileList = false;
            mainFileExplorer.ClearCash();
            // NavigationHistory_AddAction calls Clear on this list, so it must be non-null before
            // that call.
            navigationHistory = new List<StoragePath>();
            NavigationHistory_AddAction(currentLocation);
            EndProgressBar();
        }
        /// <summary>
        /// Drops every forward entry before appending, as in browser history. Example: with [A, B,
        /// C] and index 0, adding D runs RemoveRange(1, 2), leaving [A, D] with index 1.
        /// UpdateNavigationButtons then refreshes the back and forward buttons.
        /// </summary>
        private void NavigationHistory_AddAction(StoragePath path) //gibt den Path zur Navigation History hinzu
        {
            if (historyIndex < 0)
            {
                navigationHistory.Clear();
            }
            else
            {
                navigationHistory.RemoveRange(historyIndex + 1, navigationHistory.Count - (historyIndex + 1)); //lösche alle Actions die in der History über dem Index liegen
            }

            navigationHistory.Add(path); //add den neuen Path in die Navigation History
            historyIndex++;
            
            UpdateNavigationButtons();
        }
    
        /// <summary>
        /// Needs at least one earlier entry (index 1 or more). It loads the previous path first and
        /// then lowers the index; the call to LoadStoragePath is not awaited.
        /// </summary>
        private void NavigationHistory_Undo() //lädt den vorherigen Path aus der Navigation History
        {
            if(historyIndex < 1) {
                return;
            }
            LoadStoragePath(navigationHistory[historyIndex - 1], false, true, false);
            historyIndex--;
            if (historyIndex < 0) historyIndex = 0;
            
        }
        /// <summary>
        /// At or beyond the last entry there is nothing to redo, and the index is pinned to the
        /// last position.
        /// </summary>
        private void NavigationHistory_Redo() //lade den nächsten Store
        {
            if (historyIndex >= navigationHistory.Count - 1)
            {
                historyIndex = navigationHistory.Count - 1;
                return;
            }
            if ((historyIndex + 1) <= navigationHistory.Count)
            {
                // The index moves first and the new entry is then loaded. Example: [A, B, C] with
                // index 0 becomes index 1 and loads B.
                historyIndex++;
                LoadStoragePath(navigationHistory[historyIndex], false, true, false);
            }
        }

        private void LoadUI()
        {
            // The outer grid holds the controls and the progress overlay in the same space.
            var grid = new Grid();
            base.Content = grid;

            // Row 0 sizes to the header, and row 1 gives the list all remaining height.
            controlGrid = new Grid() { RowDefinitions = new RowDefinitions("auto,*") };
            grid.Children.Add(controlGrid);
            controlGrid.Children.Add(LoadControlPanel());

            // The list's events are wired before the list is added to the grid.
            LoadMainFileExplorerEvents();
            controlGrid.Children.Add(mainFileExplorer);
            mainFileExplorer.SetValue(Grid.RowProperty, 1);

            // Every FlyoutPresenter under this control gets a transparent background and zero
            // padding, leaving both to the flyout content.
            Styles.Add(new Style(x => x.OfType<FlyoutPresenter>())
            {
                Setters =
                {
                    new Setter(BackgroundProperty, Brushes.Transparent),
                    new Setter(PaddingProperty, new Thickness(0)),
                }
            });
            // Added after controlGrid, so it draws above the list and can block it while loading.
            var blocker = AddProgressBarBlock();
            blocker.SetValue(Grid.RowProperty, 1);
            grid.Children.Add(blocker);

            // Runs last, once all header controls have been created.
            ConnectAllButtonEvents();
            UpdateToolTip();
        }

        private Grid LoadControlPanel()
        {
            {
                // Three rows: the button row at buttonHeight (40), the second row sized to its
                // content, and a 2-pixel separator; the definition string becomes "40,auto , 2".
                Grid controlPanel = new Grid()
                {
                    RowDefinitions = new RowDefinitions(buttonHeight.ToString() + ",auto , 2")
                };

                Grid gridRow1 = GenerateFileExplorerHeader();
                controlPanel.Children.Add(gridRow1);

                gridRow2 = LoadRow2();
                gridRow2.SetValue(Grid.RowProperty, 1);
                controlPanel.Children.Add(gridRow2);

                // A black line filling the 2-pixel row between the header and the list.
                listHeaderSeperator = new Border()
                {
                    Background = new SolidColorBrush(Colors.Black, 1)
                };
                listHeaderSeperator.SetValue(Grid.RowProperty, 2);
                controlPanel.Children.Add(listHeaderSeperator);
                
                return controlPanel;
            }
        }
        private Grid GenerateFileExplorerHeader() {
            {
                // Columns: left button group (auto), path box (fills the rest), search (fixed
                // 300), filter group (auto). The right margin equals buttonCornerRadius, 12.
                Grid fileExeplorerTopRow = new Grid()
                {
                    ColumnDefinitions = new ColumnDefinitions("auto, *, 300, auto"),
                    Margin = new Thickness(0, 0, buttonCornerRadius, 0)
                };

                fileExeplorerTopRow.Children.Add(LeftButtonGroup());

                // Horizontal stack shown inside pathBox.
                pathBoxContent = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(3, 0, 0, 0),
                };

                pathBox = new Border()
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    CornerRadius = new CornerRadius(buttonCornerRadius),
                    BorderThickness = new Thickness(buttonBorderThickness),
                    BorderBrush = Brushes.Transparent,
                    Margin = new Thickness(15, 0),

                    Child = pathBoxContent
                };
                pathBox.SetValue(Grid.ColumnProperty, 1);
                fileExeplorerTopRow.Children.Add(pathBox);


                // Icon and search box share column 2; the icon is not hit-testable, so clicks on
                // it reach the text box.
                int searchIconSize = 15;
                int space = 10;
                searchIcon = CreateImage(searchIconSVGData);
                searchIcon.Height = searchIconSize;
                searchIcon.Width = searchIconSize;
                searchIcon.Margin = new Thickness(space, 0);
                searchIcon.IsHitTestVisible = false;
                searchIcon.HorizontalAlignment = HorizontalAlignment.Right;
                searchIcon.SetValue(Grid.ColumnProperty, 2);
                fileExeplorerTopRow.Children.Add(searchIcon);

                searchBox = new TextBox()
                {
                    Watermark = "Search",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    CornerRadius = new CornerRadius(buttonCellCornerRadius),
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(10, 6, searchIconSize + space * 2, 5)
                };

                // While the box has focus, a pointer watcher on the top level is attached; losing
                // focus detaches it again. Both also recolour the icon.
                searchBox.GotFocus += (s, e) =>
                {
                    AttachSearchFocusWatcher();
                    UpdateSearcIcon();
                };
                searchBox.LostFocus += (s, e) =>
                {
                    DetachSearchFocusWatcher();
                    UpdateSearcIcon();
                };
                searchBox.KeyDown += (s, e) =>
                {

                    // Only Escape is handled here; all other keys pass on unchanged.
                    if (e.Key != Key.Escape)
                        return;


                    ReleaseSearchFocus();

                    // Marking Escape handled keeps the control's own KeyDown handler, which sees
                    // bubbled events, from also acting on it.
                    e.Handled = true;
                };
                // Hover changes the icon colour as well as focus.
                searchBox.PointerEntered += (s, e) => UpdateSearcIcon();
                searchBox.PointerExited += (s, e) => UpdateSearcIcon();
                searchBox.SetValue(Grid.ColumnProperty, 2);
                fileExeplorerTopRow.Children.Add(searchBox);

                // The filter group sits in column 3 with a 10-pixel gap from the search box.
                filterGroup = FilterButton();
                filterGroup.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(filterGroup, 3);
                fileExeplorerTopRow.Children.Add(filterGroup);

                return fileExeplorerTopRow;
            }
        }
        private void UpdateSearcIcon()
        {
            // Focused or hovered uses primaryTextColor (black by default); otherwise
            // secondaryTextColor (gray).
            bool isActive = searchBox.IsFocused || searchBox.IsPointerOver;
            UpdateIconImage(searchIcon, isActive ? primaryTextColor : secondaryTextColor);
        }

        private void AttachSearchFocusWatcher()
        {
            // Detaching first means repeated GotFocus events never add the handler twice.
            DetachSearchFocusWatcher();

            // The top level is null while the control is not attached to a window, and the call is
            // then skipped. Tunnel routing with handledEventsToo lets the watcher see every press
            // in the window before any element handles it.
            searchFocusWatcher = TopLevel.GetTopLevel(this);
                searchFocusWatcher?.AddHandler(
                    PointerPressedEvent,
                    SearchFocusWatcher_PointerPressed,
                    RoutingStrategies.Tunnel,
                    handledEventsToo: true);
        }

        private void DetachSearchFocusWatcher()
        {
            // A no-op when no watcher is attached; setting the field to null afterwards makes a
            // second call return here.
            if (searchFocusWatcher == null)
                return;

            searchFocusWatcher.RemoveHandler(
                PointerPressedEvent,
                SearchFocusWatcher_PointerPressed);
            searchFocusWatcher = null;
        }

        #endregion
    }
}
