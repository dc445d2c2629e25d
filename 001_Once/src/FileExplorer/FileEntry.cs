/*
 * Supplies the per-item model, the shared styling and a Skia drawing hook for a file list.
 * CustomDrawOp lets a callback draw straight onto the Skia canvas during Avalonia rendering.
 * FileEntry wraps one directory listing item, keeps its display state, and raises Changed whenever
 * a display property really changes. It also holds callbacks and public events that the internal
 * Raise methods fire with the entry as sender. FileEntryTheme holds styling values shared by
 * entries and raises ThemeChange the same way. It also derives the row pitch and the grid column
 * layout from those values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using System;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;

using StorageInterfaces;

namespace FileExplorer
{
    /// <summary>
    /// Render leases the Skia canvas from the platform drawing context and passes it to
    /// DrawToCanvas. Nothing is drawn when the callback is null or the platform offers no Skia
    /// lease feature.
    /// </summary>
    internal class CustomDrawOp : ICustomDrawOperation
    {
        public Rect Bounds { get; }
        public Action<SKCanvas> DrawToCanvas;

        public CustomDrawOp(Rect bounds, Action<SKCanvas> drawToCanvas)
        {
            Bounds = bounds;
            DrawToCanvas = drawToCanvas;
        }

        /// <summary>
        /// Every point counts as a hit. Equals reports every operation as unequal, including this
        /// one.
        /// </summary>
        public bool HitTest(Point p) => true;
        public bool Equals(ICustomDrawOperation? other) => false;

        public void Render(ImmediateDrawingContext context)
        {
            if (DrawToCanvas == null)
                return;

            var leaseFeature = context.PlatformImpl.GetFeature<ISkiaSharpApiLeaseFeature>();
            if (leaseFeature == null)
                return;

            // The lease is disposed when Render returns, so the canvas is only valid during the
            // callback and must not be kept.
            using var lease = leaseFeature.Lease();
            DrawToCanvas(lease.SkCanvas);
        }

        /// <summary>
        /// Nothing to release; the operation only holds a rectangle and a delegate.
        /// </summary>
        public void Dispose() { }
    }


    public class FileEntry
    {
        readonly StorageInterface.DirectoryListItem item;
        internal event EventHandler<EventArgs> Changed;
        /// <summary>
        /// Changed is raised only when object.Equals finds a different value. For example, setting
        /// IsSelected to true twice raises Changed once.
        /// </summary>
        private void Set<T>(ref T field, T value)
        {
            if (Equals(field, value)) return;
            field = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public FileEntry(StorageInterface.DirectoryListItem item)
        {
            this.item = item;
            // The initial values go straight into the backing fields, bypassing Set, so
            // construction raises no Changed.
            displayName = item.Path.Name;
            createdAt = item.CreatedAt;
            modifiedAt = item.ModifiedAt;
            // The icon data is chosen from IsDirectory: the folder image for directories, the file
            // image for everything else.
            iconImageData = item.IsDirectory ? FileEntryView.folderSVG : FileEntryView.fileSVG;
        }

        public StorageInterface.DirectoryListItem Item => item;
        public object Tag { get; set; }

        string displayName; 
        /// <summary>
        /// Null is replaced by the empty string before comparison, so DisplayName is never null
        /// after a set. Setting null while it is already empty raises nothing.
        /// </summary>
        public string DisplayName { get => displayName; set => Set(ref displayName, value ?? string.Empty); }
        
        DateTimeOffset? createdAt;
        public DateTimeOffset? CreatedAt { get => createdAt; set => Set(ref createdAt, value); }

        DateTimeOffset? modifiedAt;
        public DateTimeOffset? ModifiedAt { get => modifiedAt; set => Set(ref modifiedAt, value); }

        string iconImageData;
        public string IconImageData { get => iconImageData; set => Set(ref iconImageData, value); }

        bool isSelected;
        public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }

        bool fakeHighlight;
        public bool FakeHighlight { get => fakeHighlight; set => Set(ref fakeHighlight, value); }

        CornerRadius? cornerRadius = null;
        public CornerRadius? CornerRadius { get => cornerRadius; set => Set(ref cornerRadius, value); }

        /// <summary>
        /// Per-entry visibility flags all start true and raise Changed like the other display
        /// properties.
        /// </summary>
        bool isSelectButtonVisible = true;
        public bool IsSelectButtonVisible { get => isSelectButtonVisible; set => Set(ref isSelectButtonVisible, value); }

        bool isMoreOptionsButtonVisible = true;
        public bool IsMoreOptionsButtonVisible { get => isMoreOptionsButtonVisible; set => Set(ref isMoreOptionsButtonVisible, value); }

        bool isIconVisible = true;
        public bool IsIconVisible { get => isIconVisible; set => Set(ref isIconVisible, value); }

        bool isCreatedDateVisible = true;
        public bool IsCreatedDateVisible { get => isCreatedDateVisible; set => Set(ref isCreatedDateVisible, value); }

        bool isModifiedDateVisible = true;
        public bool IsModifiedDateVisible { get => isModifiedDateVisible; set => Set(ref isModifiedDateVisible, value); }

        /// <summary>
        /// The default rename callback completes at once and does nothing, so it can be awaited
        /// without a null check.
        /// </summary>
        public Func<string, Task> RenameTask { get; set; } = (s) => Task.CompletedTask;
        public Func<Control> SecondGridContent { get; set; }
        internal FileEntryView View { get; set; }
        public Control MoreOptionsButton => View?.MoreOptionsButton;
        /// <summary>
        /// Unlike RenameTask, this has no default and may be null.
        /// </summary>
        public Func<string, string> ValidateName { get; set; } = null;

        /// <summary>
        /// Set by ActivateRename when no view is attached yet, recording that renaming was
        /// requested.
        /// </summary>
        internal bool PendingRename { get; set; } = false;
        public event EventHandler<EventArgs> ActivateRenameEvent;
        public event EventHandler<EventArgs> ExitRenameEvent;

        public void ActivateRename()
        {
            // With a view attached, renaming starts at once; otherwise the request is only
            // recorded in PendingRename.
            if (View != null)
                View.StartRename();
            else
                PendingRename = true;
        }

        internal void RaiseActivateRename() => ActivateRenameEvent?.Invoke(this, EventArgs.Empty);
        internal void RaiseExitRename() => ExitRenameEvent?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Drag and drop is off by default.
        /// </summary>
        public bool AllowDragAndDrop { get; set; } = false;
        /// <summary>
        /// Each drag callback defaults to a no-op, so it can be invoked without a null check.
        /// </summary>
        public Action<FileEntry, DragEventArgs> DragOverFunction { get; set; } = (a, e) => { };
        public Action<FileEntry, DragEventArgs> DragEnterFunction { get; set; } = (a, e) => { };
        public Action<FileEntry, DragEventArgs> DragLeaveFunction { get; set; } = (a, e) => { };
        public Action<FileEntry, DragEventArgs> DragDropFunction { get; set; } = (a, e) => { };

        public event EventHandler<PointerPressedEventArgs>? NameClick;
        public event EventHandler<PointerPressedEventArgs>? MoreOptionsClick;
        public event EventHandler<PointerPressedEventArgs>? SelectionButtonClick;
        public event EventHandler<PointerPressedEventArgs>? EmptySpaceClick;
        public event EventHandler<TappedEventArgs>? DoubleTapped;

        /// <summary>
        /// Each Raise method forwards the input arguments unchanged and passes this entry as the
        /// sender.
        /// </summary>
        internal void RaiseNameClick(PointerPressedEventArgs e) => NameClick?.Invoke(this, e);
        internal void RaiseMoreOptionsClick(PointerPressedEventArgs e) => MoreOptionsClick?.Invoke(this, e);
        internal void RaiseSelectionButtonClick(PointerPressedEventArgs e) => SelectionButtonClick?.Invoke(this, e);
        internal void RaiseEmptySpaceClick(PointerPressedEventArgs e) => EmptySpaceClick?.Invoke(this, e);
        internal void RaiseDoubleTapped(TappedEventArgs e) => DoubleTapped?.Invoke(this, e);
    }

    public class FileEntryTheme
    {
        public event EventHandler<EventArgs> ThemeChange;
        /// <summary>
        /// Same pattern as FileEntry.Set, but raises ThemeChange. One event covers every styled
        /// property, so listeners cannot tell which value changed.
        /// </summary>
        private void Set<T>(ref T field, T value)
        {
            if (Equals(field, value)) return;
            field = value;
            ThemeChange?.Invoke(this, EventArgs.Empty);
        }



        /// <summary>
        /// All four text colors default to black, and all four font weights default to normal.
        /// </summary>
        Avalonia.Media.Color primaryTextColor = Colors.Black;
        public Avalonia.Media.Color PrimaryTextColor { get => primaryTextColor; set => Set(ref primaryTextColor, value); }
        
        Avalonia.Media.Color primarySelectedTextColor = Colors.Black;
        public Avalonia.Media.Color PrimarySelectedTextColor { get => primarySelectedTextColor; set => Set(ref primarySelectedTextColor, value); }

        Avalonia.Media.Color secondaryTextColor = Colors.Black;
        public Avalonia.Media.Color SecondaryTextColor { get => secondaryTextColor; set => Set(ref secondaryTextColor, value); }

        Avalonia.Media.Color secondarySelectedTextColor = Colors.Black;
        public Avalonia.Media.Color SecondarySelectedTextColor { get => secondarySelectedTextColor; set => Set(ref secondarySelectedTextColor, value); }



        Avalonia.Media.FontWeight primaryTextFontWeight = FontWeight.Normal;
        public Avalonia.Media.FontWeight PrimaryTextFontWeight { get => primaryTextFontWeight; set => Set(ref primaryTextFontWeight, value); }
        
        Avalonia.Media.FontWeight primarySelectedTextFontWeight = FontWeight.Normal;
        public Avalonia.Media.FontWeight PrimarySelectedTextFontWeight { get => primarySelectedTextFontWeight; set => Set(ref primarySelectedTextFontWeight, value); }

        Avalonia.Media.FontWeight secondaryTextFontWeight = FontWeight.Normal;
        public Avalonia.Media.FontWeight SecondaryTextFontWeight { get => secondaryTextFontWeight; set => Set(ref secondaryTextFontWeight, value); }

        Avalonia.Media.FontWeight secondarySelectedTextFontWeight = FontWeight.Normal;
        public Avalonia.Media.FontWeight SecondarySelectedTextFontWeight { get => secondarySelectedTextFontWeight; set => Set(ref secondarySelectedTextFontWeight, value); }



        Avalonia.Media.Color checkmarkUnselectedColor = Color.Parse("#4A4C4D");
        public Avalonia.Media.Color CheckmarkUnselectedColor { get => checkmarkUnselectedColor; set => Set(ref checkmarkUnselectedColor, value); }

        Avalonia.Media.Color checkmarkSelectedColor = Color.Parse("#22D085");
        public Avalonia.Media.Color CheckmarkSelectedColor { get => checkmarkSelectedColor; set => Set(ref checkmarkSelectedColor, value); }

        Avalonia.Media.Color primaryBackgroundColor = Color.Parse("#DBDBDB");
        public Avalonia.Media.Color PrimaryBackgroundColor { get => primaryBackgroundColor; set => Set(ref primaryBackgroundColor, value); }

        Avalonia.Media.Color secondaryBackgroundColor = Color.Parse("#C8C8C8");
        public Avalonia.Media.Color SecondaryBackgroundColor { get => secondaryBackgroundColor; set => Set(ref secondaryBackgroundColor, value); }




        Avalonia.Media.Color primaryAccentColor = Color.Parse("#00BBFF");
        public Avalonia.Media.Color PrimaryAccentColor { get => primaryAccentColor; set => Set(ref primaryAccentColor, value); }

        Avalonia.Media.Color secondaryAccentColor = Color.Parse("#006BFF");
        public Avalonia.Media.Color SecondaryAccentColor { get => secondaryAccentColor; set => Set(ref secondaryAccentColor, value); }



        /// <summary>
        /// Defaults are a row height of 50 and a margin of 2.
        /// </summary>
        double itemHeight = 50;
        public double ItemHeight { get => itemHeight; set => Set(ref itemHeight, value); }

        double itemMargine = 2;
        public double ItemMargine { get => itemMargine; set => Set(ref itemMargine, value); }

        /// <summary>
        /// Pitch is height plus margin, 50 + 2 = 52 by default. It is computed on each read and has
        /// no event of its own, but changing either part raises ThemeChange.
        /// </summary>
        public double ItemPitch => itemHeight + itemMargine;

        double selectionCheckboxSize = 15;
        public double SelectionCheckboxSize { get => selectionCheckboxSize; set => Set(ref selectionCheckboxSize, value); }

        double iconImageSize = 20;
        public double IconImageSize {  get => iconImageSize; set => Set(ref iconImageSize, value); }

        /// <summary>
        /// Thickness is left, top, right, bottom, so the icon gets 8 on the left and 5 on the
        /// right.
        /// </summary>
        Thickness iconImageMargine = new(8, 0, 5, 0);
        public Thickness IconImageMargine { get => iconImageMargine; set => Set(ref iconImageMargine, value); }



        (double Left, double Right) checkmarkHorizontalMargine = (10, 0);
        /// <summary>
        /// The tuple is compared by value, so assigning (10, 0) again raises nothing.
        /// </summary>
        public (double Left, double Right) CheckmarkHorizontalMargine { get => checkmarkHorizontalMargine; set => Set(ref checkmarkHorizontalMargine, value); }



        /// <summary>
        /// The theme radius defaults to 9 on every corner.
        /// </summary>
        CornerRadius cornerRadius = new CornerRadius(9);
        public CornerRadius CornerRadius { get => cornerRadius; set => Set(ref cornerRadius, value); }


        bool isSelectButtonVisible = true;
        public bool IsSelectButtonVisible { get => isSelectButtonVisible; set => Set(ref isSelectButtonVisible, value); }
        
        bool isMoreOptionsButtonVisible = true;
        public bool IsMoreOptionsButtonVisible { get => isMoreOptionsButtonVisible; set => Set(ref isMoreOptionsButtonVisible, value); }


        bool isIconVisible = true;
        public bool IsIconVisible { get => isIconVisible; set => Set(ref isIconVisible, value); }

        bool isCreatedDateVisible = true;
        public bool IsCreatedDateVisible { get => isCreatedDateVisible; set => Set(ref isCreatedDateVisible, value); }

        bool isModifiedDateVisible = true;
        public bool IsModifiedDateVisible { get => isModifiedDateVisible; set => Set(ref isModifiedDateVisible, value); }


        /// <summary>
        /// An int default of 0; it raises ThemeChange like the other values.
        /// </summary>
        int iconTransitionDuration = 0;
        public int IconTransitionDuration { get => iconTransitionDuration; set => Set(ref iconTransitionDuration, value); }

        /// <summary>
        /// A plain auto-property, so changing it raises no ThemeChange.
        /// </summary>
        public bool MoreOptionsCapturesSelected { get; set; }

        /// <summary>
        /// Tick count of the latest scroll, compared against Environment.TickCount64, which counts
        /// milliseconds.
        /// </summary>
        internal long LastScrollTick;
        /// <summary>
        /// True within 120 ms of the last scroll. With LastScrollTick at 1000, a read at 1100 gives
        /// 100 &lt; 120, which is true; a read at 1130 gives false.
        /// </summary>
        internal bool IsScrolling => Environment.TickCount64 - LastScrollTick < 120;

        bool hasOptionalGrid = true;
        /// <summary>
        /// Toggling this adds or removes one column in ColumnDefinitionString and raises
        /// ThemeChange.
        /// </summary>
        public bool HasOptionalGrid { get => hasOptionalGrid; set => Set(ref hasOptionalGrid, value); }
        /// <summary>
        /// Each read parses the string into a new ColumnDefinitions, so callers never share an
        /// instance.
        /// </summary>
        public ColumnDefinitions ColumnDefinitions => new ColumnDefinitions(ColumnDefinitionString);

        /// <summary>
        /// Gives "3*, 120, 150, 260, 48" (five columns) when HasOptionalGrid is true, else "3*,
        /// 120, 150, 48" (four). The first column takes the remaining width; the others are fixed.
        /// </summary>
        internal string ColumnDefinitionString => new StringBuilder().Append(@"3*, ").Append(@"120, ")
                                                                                                    .Append(@"150, ")
                                                                                                    .Append(HasOptionalGrid ? @"260, " : string.Empty)
                                                                                                    .Append(@"48")
                                                                    .ToString();
    }

}
