/*
 * Shows one directory's entries as a scrolling, virtualized list with click, keyboard and
 * rubber-band selection, and a Skia overlay that draws the band. Loading goes LoadList or
 * SyncList, then BuildEntry for each listed item, then SortList, then FilterList; FilterList hands
 * visibleEntries to the items control and recomputes the joined corners of selected rows. The
 * pointer handlers share the press flags and the start and end points. Those points are kept in
 * list coordinates, so the band stays attached to rows while the list scrolls. UpdateContextMenu
 * must follow any selection change so corners and the context flyout match the selection. Each new
 * load cancels the shared token of the one before it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.VisualTree;
using StorageInterfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using SkiaSharp;


namespace FileExplorer
{
    class FileExplorerList : UserControl
    {

        #region Evironment
        /// <summary>
        /// One theme instance shared with the items control and every bound row view; its
        /// ThemeChange event re-themes the rows that currently have views.
        /// </summary>
        readonly FileEntryTheme fileEntryTheme = new FileEntryTheme();

        public FileEntryTheme FileEntryTheme { get => fileEntryTheme; }

        /// <summary>
        /// Row index into visibleEntries for the keyboard or drag focus; it can fall out of range
        /// after the list shrinks, so readers clamp it before indexing.
        /// </summary>
        private int highlightFocusIndex = 0;
        /// <summary>
        /// Anchor row for Shift range selection in ShiftHighligt; moved by plain or Ctrl key moves,
        /// by plain key selection and on pointer release.
        /// </summary>
        private int lasthighlightFocusIndex = 0;

        FileEntryItemsControl itemsControl;
        SkiaCanvas Canvas;

        List<FileEntry> allEntries = [];            // 現在表示中のパスの全エントリ（フィルターをかける前）
        List<FileEntry> visibleEntries = [];        // フィルターをかけた結果。画面に出ている順

        /// <summary>
        /// Each function returns a sorted copy or reorder of the list it gets; sortType.Item1 picks
        /// the function and Item2 reverses the result.
        /// </summary>
        public readonly List<Func<List<FileEntry>, List<FileEntry>>> SortFunctions = [];
        (int, bool) sortType = (0, false);

        /// <summary>
        /// The default accepts every entry, so nothing is hidden until a caller sets Filter.
        /// </summary>
        Func<FileEntry, bool> filter = (FileEntry fe) => true;

        // ローカルパスの場合に限り、パスからファイルリストを参照しやすいように保存
        // フォルダで階層が変わる場合でも、同じフォルダを開く可能性は高いという仮定
        Dictionary<StoragePath, List<FileEntry>> cash = [];
        /// <summary>
        /// Cancelled and replaced at the start of every LoadList and SyncList, and linked with the
        /// caller's token, so a newer load stops an older enumeration.
        /// </summary>
        CancellationTokenSource cts = new();

        // ローカルパスだけでのCashOperationでは今M2TSにある問題を解消できないので
        readonly List<FileEntry> allFiles = [];

        /// <summary>
        /// When false, UpdateItemBorder returns at once and leaves each entry's CornerRadius as it
        /// was.
        /// </summary>
        public bool GroupSelected { get; set; } = true;

        // When set, moves to the trash go ahead without asking
        public bool onlySelectDeleteOverride = false;
        #endregion

        /// <summary>
        /// LoadUI runs first because the theme handler and every later method use itemsControl.
        /// </summary>
        public FileExplorerList()
        {
            LoadUI();

            // テーマが変わったら表示中の行に反映する
            fileEntryTheme.ThemeChange += (s, e) =>
            {
                UpdateItemListAttributes();
            };
        }



        #region FlagValiable
        // isMouseDown -> PointerPress~Releaseまでのドラッグ操作に関するフラグ。
        //                PointerReleaseで折る。選択エリアの計算時に使う。
        // isMoveOperation -> すでにファイルが選択されてるときにさらにPointerPressされた場合。
        //                 
        // 必要になったら追加
        bool isMouseDown = false;
        /// <summary>
        /// Set when an entry's name is pressed; marks the press as the start of a possible drag of
        /// the current selection rather than a band selection.
        /// </summary>
        bool isMoveOperation = false;
        /// <summary>
        /// Makes StartDragAndDrop fire at most once per press; ResetFlags clears it on release.
        /// </summary>
        bool isDragAndDropTriggered = false;
        #endregion


        #region GUIDesignVariable

        #endregion



        #region Point
        /// <summary>
        /// List coordinates measure Y in pixels from the top of row 0, so a point keeps its row
        /// however far the list scrolls; the first press overwrites both values.
        /// </summary>
        Point startPoint = new(50, 50);      // List上のPoint          ドラッグ開始地点
        Point endPoint = new(100, 100);      // List上のPoint          ドラッグ終了地点

        /// <summary>
        /// Recomputed from startPoint and endPoint by RefreshSelectionBand each time the pointer
        /// moves or the list scrolls during a drag.
        /// </summary>
        Point bandDrawStart;                 // Viewport上のPoint      描画用の開始点（スクロール補正済み）
        Point bandDrawEnd;                   // Viewport上のPoint      描画用の終了点（スクロール補正済み）

        /// <summary>
        /// On and off length, in pixels, of the dashed accent stroke that CanvasDraw lays over the
        /// solid outline.
        /// </summary>
        float pathDashSize = 10;

        #endregion


        #region ClickNotifaction

        // ファイルリストの右下のボタン周り
        bool selectionButtonPressed = false;

        // すでに選択中のファイルをクリックした場合、すでに選択中のファイルが１つだけか？
        // ドラッグ操作が不成立の場合に判別に使う
        PointerPressedEventArgs LastPointerPressedEventArgs;  
        /// <summary>
        /// Read on release: if a press on an already selected name never became a drag, the
        /// selection narrows to this entry.
        /// </summary>
        FileEntry lastClickedFileEntry = null;

        /// <summary>
        /// Decided at press time: a press without Ctrl makes the band add to the selection, and a
        /// press with Ctrl makes it toggle the rows it covers.
        /// </summary>
        bool isAreaAddOperation = true;    // Ctrl以外

        #endregion


        // 表示中の行にテーマを当て直す
        void UpdateItemListAttributes()
        {
            // With the virtualizing panel only rows that currently have a view are returned, so
            // off-screen rows pick up the theme when they are next prepared.
            var containers = itemsControl?.GetRealizedContainers();

            if (containers == null)
            {
                return;
            }

            foreach (var container in containers)
            {
                if (container is FileEntryView view)
                {
                    view.ApplyTheme();
                }
            }
        }

        public Vector ScrollOffset
        {
            // Before the template is applied there is no ScrollViewer, and the offset reads as
            // (0,0).
            get => itemsControl.Scroll?.Offset ?? default;
            set
            {
                // Writes made before the template exists are dropped.
                if (itemsControl.Scroll != null)
                {
                    itemsControl.Scroll.Offset = value;
                }
            }
        }


        #region SortAndFilter
        public (int, bool) SortType
        {
            get => sortType;
            set
            {
                sortType = value;
                // Sorting reorders allEntries in place, and FilterList then copies that order into
                // visibleEntries, so the two calls must run in this order.
                SortList();
                FilterList();
            }
        }

        // フォルダを先、ファイルを後。バックアップとゴミ箱は常に最後に置く
        void SortList()
        {
            // Splits entries into directories and files, and pulls the trash and backup folders
            // out by path so they are never sorted. For example, [b.txt, DirA, Trash, a.txt] with
            // a name sort becomes [DirA, a.txt, b.txt, Trash].
            List<FileEntry> files = [];
            List<FileEntry> directories = [];
            FileEntry trashEntry = null;
            FileEntry backupEntry = null;

            foreach (var entry in allEntries)
            {
                if (entry.Item.IsDirectory)
                {
                    if (entry.Item.Path == FileExplorer_.TrashPath)
                    {
                        trashEntry = entry;
                    }
                    else if (entry.Item.Path == FileExplorer_.BackupPath)
                    {
                        backupEntry = entry;
                    }
                    else
                    {
                        directories.Add(entry);
                    }
                }
                else
                {
                    files.Add(entry);
                }
            }

            if (SortFunctions.Count != 0)
            {
                // An out-of-range choice falls back to the first function: with two functions, a
                // sortType of (5, false) sorts with index 0.
                int sortIndex = sortType.Item1 < 0 || sortType.Item1 >= SortFunctions.Count ? 0 : sortType.Item1;
                files = SortFunctions[sortIndex](files);
                directories = SortFunctions[sortIndex](directories);
            }

            // Reversing each group separately keeps directories before files, and backup and trash
            // stay last even in descending order.
            if (sortType.Item2)
            {
                files.Reverse();
                directories.Reverse();
            }

            // allEntries is refilled in place, so the list object stays the same for every holder
            // of it.
            allEntries.Clear();
            allEntries.AddRange(directories);
            allEntries.AddRange(files);

            if (backupEntry != null)
            {
                allEntries.Add(backupEntry);
            }

            if (trashEntry != null)
            {
                allEntries.Add(trashEntry);
            }

            // Every sort resets focus and anchor to row 0; ApplyReconciledList captures its
            // focused entry before calling this so it can restore it.
            ResethighlightFocusIndex();
        }

        public Func<FileEntry, bool> Filter
        {
            get => filter;
            set
            {
                filter = value;
                FilterList();
            }
        }

        // フィルターから外れたものは選択も外す
        void FilterList()
        {
            List<FileEntry> filtered = new(allEntries.Count);

            foreach (var entry in allEntries)
            {
                if (filter(entry))
                {
                    filtered.Add(entry);
                }
                else
                {
                    // Entries the filter hides lose their selection, so no selected entry is left
                    // where SelectedItems, which reads only visibleEntries, cannot see it.
                    entry.IsSelected = false;
                }
            }

            visibleEntries = filtered;
            // A new list object is assigned rather than the old one being mutated, so the items
            // control gets a new source and re-realizes its rows.
            itemsControl.ItemsSource = visibleEntries;
            // Only the corners are refreshed here; the context menu is rebuilt by callers that go
            // on to UpdateContextMenu.
            UpdateItemBorder();
        }
        #endregion



        #region FileAndDirectory


        /// <summary>
        /// Clears the list and either restores a cached path or enumerates entryFileList. It then
        /// sorts, filters and rebuilds the menu. In show-all mode the cache is neither read nor
        /// written, and allFiles is refilled instead. If enumeration is cancelled, the cache entry
        /// for the path is dropped, but entries added before the cancel stay and are still shown.
        /// </summary>
        public async Task LoadList(IAsyncEnumerable<StorageInterface.DirectoryListItem> entryFileList, StoragePath direcoryPath, List<(Func<FileEntry, Task<bool>>, Action<FileEntry>)> additionalOperationList, List<(Func<FileEntry, bool>, Action<FileEntry>)> internalAdditionalOperationList, CancellationTokenSource loadcts, bool showAllFiles = false)
        {
            // Stops any earlier LoadList or SyncList whose enumeration is linked to the old token.
            cts.Cancel();
            cts = new CancellationTokenSource();

            ClearList();

            if (showAllFiles)
            {
                allFiles.Clear();
            }


            ResethighlightFocusIndex();

            // On a cache hit entryFileList is never enumerated, so the rows come from the
            // FileEntry objects built on an earlier visit.
            if (!showAllFiles && cash.ContainsKey(direcoryPath))
            {
                LoadPathCash(direcoryPath);
            }
            else
            {
                try
                {
                    await NormalLoad(entryFileList, direcoryPath, additionalOperationList, internalAdditionalOperationList, loadcts, showAllFiles);
                }
                catch (OperationCanceledException) 
                {
                    // Removes the path from the cache so that a later load of it enumerates again.
                    ClearCash(direcoryPath);
                }
            }

            // ファイル確認後にソートとフィルター
            SortList();
            FilterList();

            UpdateContextMenu();
        }

        /// <summary>
        /// Builds one FileEntry per listed item and appends it to allEntries as it arrives; the
        /// same entry also goes to allFiles in show-all mode, or to the per-path cache list
        /// otherwise.
        /// </summary>
        async Task NormalLoad(IAsyncEnumerable<StorageInterface.DirectoryListItem> entryFileList, StoragePath direcoryPath, List<(Func<FileEntry, Task<bool>>, Action<FileEntry>)> additionalOperationList, List<(Func<FileEntry, bool>, Action<FileEntry>)> internalAdditionalOperationList, CancellationTokenSource Loadcts, bool showAllFiles = false)
        {
            List<FileEntry> cashList = null;

            if (!showAllFiles)
            {
                // The list is filled during enumeration and put in the cache only after the
                // enumeration has finished, so an unfinished load never leaves a partial entry.
                cashList = [];
            }

            // The linked token trips when either the caller's loadcts or this list's own cts is
            // cancelled, and it is disposed when the method ends.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(Loadcts.Token, cts.Token);


            await foreach (var entry in entryFileList.WithCancellation(linkedCts.Token))
            {
                var fileEntry = await BuildEntry(entry, additionalOperationList, internalAdditionalOperationList);
                // Checked again after the awaited BuildEntry, so an entry whose build finished
                // after a cancel is not added.
                linkedCts.Token.ThrowIfCancellationRequested();
                allEntries.Add(fileEntry);

                if (showAllFiles)
                {
                    allFiles.Add(fileEntry);
                }
                else
                {
                    cashList.Add(fileEntry);
                    
                }
            }            

            if (!showAllFiles)
            {
                // Overwrites any earlier cache list for the same path.
                cash[direcoryPath] = cashList;
            }
        }


        // リロード時の差分反映ロード。
        //   - 一覧に再列挙（＝ディレクトリ走査は最後まで回る）
        //   - 既存エントリと item 属性が一致するものは FileEntry ごと再利用する
        //     中身が変わったものだけ再構築する。並びもそちらに合わせる
        //     一致に使う属性: Path・更新日時・サイズ。ディレクトリはファイル数までは見ない
        //     changedPath に一致するものは必ず再構築する
        public async Task<bool> SyncList(IAsyncEnumerable<StorageInterface.DirectoryListItem> entryFileList, StoragePath direcoryPath, List<(Func<FileEntry, Task<bool>>, Action<FileEntry>)> additionalOperationList, List<(Func<FileEntry, bool>, Action<FileEntry>)> internalAdditionalOperationList, CancellationTokenSource loadcts, StoragePath? changedPath = default)
        {
            cts.Cancel();
            cts = new CancellationTokenSource();

            // 列挙の間は allEntries を維持して参照元を壊さない（状態は畳んだまま受け付けている）。
            Dictionary<StoragePath, FileEntry> existing = [];
            foreach (var old in allEntries)
            {
                // If two old entries share a path, the later one wins.
                existing[old.Item.Path] = old;
            }

            // Built in enumeration order; sorting happens later in ApplyReconciledList.
            List<FileEntry> reconciled = new(allEntries.Count);

            try
            {
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(loadcts.Token, cts.Token);
                await foreach (var entry in entryFileList.WithCancellation(linkedCts.Token))
                {
                    // The changed path is rebuilt even when its date and size match, so content
                    // changes that leave both unchanged still show.
                    if (changedPath.HasValue && entry.Path.Equals(changedPath.Value))
                    {
                        reconciled.Add(await BuildEntry(entry, additionalOperationList, internalAdditionalOperationList));
                        continue;
                    }

                    // A reused entry keeps its FileEntry object, and with it its selection and any
                    // state already on it.
                    if (existing.TryGetValue(entry.Path, out var reused) && CanReuseEntry(reused.Item, entry))
                    {
                        // 再利用するディレクトリは中身が変わるのでファイル数に使う更新日時だけ書き直す
                        if (entry.IsDirectory)
                        {
                            reused.ModifiedAt = entry.ModifiedAt;
                        }
                        reconciled.Add(reused);
                    }
                    else
                    {
                        reconciled.Add(await BuildEntry(entry, additionalOperationList, internalAdditionalOperationList));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            // A copy, because SortList reorders allEntries in place while the cache list must keep
            // its own order and contents.
            allEntries = new List<FileEntry>(reconciled);
            cash[direcoryPath] = reconciled;

            // Clears any drag in progress, since the rows it referred to may have moved.
            ResetFlags();
            ApplyReconciledList();
            return true;
        }

        // 属性が一致したら同じファイルとみなして使い回す。表示に使ってる三点だけ。
        static bool CanReuseEntry(StorageInterface.DirectoryListItem existing, StorageInterface.DirectoryListItem listed)
        {
            if (existing.IsDirectory != listed.IsDirectory)
            {
                return false;
            }

            // ディレクトリはファイル数までは取ってこない
            if (listed.IsDirectory)
            {
                return true;
            }

            return existing.ModifiedAt == listed.ModifiedAt && existing.Size == listed.Size;
        }

        // allEntries に差し替えて並びを直し、見えてる行だけ差分で積み直す。
        void ApplyReconciledList()
        {
            Vector scrollOffset = ScrollOffset;

            // 積み直す前にスクロールの基準になる行を覚えておく
            FileEntry anchorEntry = null;
            int anchorIndex = 0;
            // The anchor index is checked against the current visibleEntries before it is used as
            // an index.
            if (TryGetAnchorRow(out int anchorRow, out double anchorTop) && anchorRow < visibleEntries.Count)
            {
                anchorIndex = anchorRow;
                anchorEntry = visibleEntries[anchorRow];
            }

            // Captured before SortList, which resets highlightFocusIndex to 0.
            FileEntry focusedEntry = (highlightFocusIndex >= 0 && highlightFocusIndex < visibleEntries.Count) ? visibleEntries[highlightFocusIndex] : null;

            SortList();
            FilterList();

            // 変動があった時はハイライトをエントリーに合わせる
            // 見つからなければ0
            if (focusedEntry != null)
            {
                // If the focused entry is not found, focus and anchor stay at the 0 that SortList
                // set.
                int indexById = visibleEntries.IndexOf(focusedEntry);
                if (indexById >= 0)
                {
                    highlightFocusIndex = indexById;
                    lasthighlightFocusIndex = indexById;
                }
            }

            // スクロール位置を直す
            if (anchorEntry != null)
            {
                // 基準にしていたエントリーの新しい行を探し、ずれた行数ぶんスクロールを補正する

                int newRow = visibleEntries.IndexOf(anchorEntry);

                // 見つからなかったケースは行を再現しない
                if (anchorEntry != null && newRow >= 0)
                {
                    // Example: the anchor was row 10 and is now row 12 with ItemPitch 40, so Y
                    // grows by (12 - 10) * 40 = 80 and the same rows stay on screen.
                    scrollOffset = new Vector(scrollOffset.X, scrollOffset.Y + (newRow - anchorIndex) * fileEntryTheme.ItemPitch);
                }
            }

            // Written even without an anchor, which puts back the offset read before FilterList
            // replaced the ItemsSource.
            ScrollOffset = scrollOffset;

            UpdateContextMenu();
        }

        /// <summary>
        /// Every internal operation whose test passes runs, in list order. Of the awaited
        /// operations only the first whose test returns true runs, and the loop then stops.
        /// Internal operations run first.
        /// </summary>
        async Task<FileEntry> BuildEntry(StorageInterface.DirectoryListItem item, List<(Func<FileEntry, Task<bool>>, Action<FileEntry>)> additionalOperationList, List<(Func<FileEntry, bool>, Action<FileEntry>)> internalAdditionalOperationList)
        {
            var entry = CreateNewFileEntry(item);

            foreach (var fileEntrtyhTest in internalAdditionalOperationList)
            {
                if (fileEntrtyhTest.Item1(entry))
                {
                    fileEntrtyhTest.Item2(entry);
                }
            }

            foreach (var fileEntrytTest in additionalOperationList)
            {
                var result = await fileEntrytTest.Item1(entry);

                if (result == true)
                {
                    fileEntrytTest.Item2(entry);                // product execution
                    break;
                }

                
            }
            return entry;
        }




        #region Local path function
        /// <summary>
        /// A null path empties the whole cache; otherwise only that path's list is removed.
        /// </summary>
        public void ClearCash(StoragePath? storagePath = null)
        {
            if (storagePath == null)
            {
                cash.Clear();
                return;
            }

            StoragePath path = storagePath.Value;
            cash.Remove(path);
        }

        /// <summary>
        /// Shows the entries gathered by the last show-all load. There is no SortList call here, so
        /// rows keep their enumeration order, and earlier selections are not cleared.
        /// </summary>
        public void LoadCash()
        {
            ClearList();
            ResethighlightFocusIndex();

            allEntries.AddRange(allFiles);

            FilterList();
        }

        /// <summary>
        /// The cached FileEntry objects are the same ones shown before, so DeselectAll clears
        /// selections left from the earlier visit; LoadList sorts and filters afterwards.
        /// </summary>
        void LoadPathCash(StoragePath path)
        {
            ClearList();
            ResethighlightFocusIndex();

            allEntries.AddRange(cash[path]);

            DeselectAll();
        }
        #endregion

        void ClearList()
        {
            allEntries.Clear();
            // A new empty list replaces the old one rather than clearing it, because the old
            // object may still be the items control's source.
            visibleEntries = [];
            itemsControl.ItemsSource = visibleEntries;
            ResetFlags();
        }

        /// <summary>
        /// Only visible entries count, returned in display order, so filtered-out entries never
        /// appear here.
        /// </summary>
        public List<StorageInterface.DirectoryListItem> SelectedItems()
        {
            List<StorageInterface.DirectoryListItem> selectedItem = [];

            foreach (var entry in visibleEntries)
            {
                if (entry.IsSelected)
                {
                    selectedItem.Add(entry.Item);
                }
            }

            return selectedItem;
        }

        /// <summary>
        /// Same walk as SelectedItems but returns the FileEntry objects that the context-menu rules
        /// receive.
        /// </summary>
        public List<FileEntry> SelectedFileEntry()
        {
            List<FileEntry> selectedFile = [];

            foreach (var entry in visibleEntries)
            {
                if (entry.IsSelected)
                {
                    selectedFile.Add(entry);
                }
            }

            return selectedFile;
        }
        #endregion





        #region Highlight
        // ドラッグ移動範囲内の状態

        // リストY→リスト行            
        int IndexFromListY(double listY) => (int)Math.Floor(listY / fileEntryTheme.ItemPitch);

        // リストに存在する行に収める
        // visibleEntries.Count == 0 のとき Clamp(.., 0, -1) が例外を投げるので先に弾く
        int ClampRowIndex(int index) => visibleEntries.Count == 0 ? 0 : Math.Clamp(index, 0, visibleEntries.Count - 1);

        // drag and dropでカバーされたエントリーを返す
        List<FileEntry> GetEntryInSelection()
        {
            List<FileEntry> inSelection = [];
            if (visibleEntries.Count == 0)
            {
                // 取るものは無い
                return inSelection;
            }

            // ドラッグ方向が上→下/下→上どちらでも幅がプラスになるようにmin/maxで正規化する
            double tmpY = startPoint.Y < endPoint.Y ? startPoint.Y : endPoint.Y;
            double BandY = startPoint.Y > endPoint.Y ? startPoint.Y : endPoint.Y;

            int from = IndexFromListY(tmpY);
            int to = IndexFromListY(BandY);

            // Shift+Ctrl でスクロールさせると消えるけど
            // 範囲外に広がると例外が飛ぶのでハイライト管理のために触っておく
            highlightFocusIndex = ClampRowIndex(IndexFromListY(endPoint.Y));

            // アイテムの上にも下にもいないなら選択しない
            if (to < 0 || from >= visibleEntries.Count)
            {
                return inSelection;
            }

            // 開始行と終了行の外まで広がってないように収める
            from = ClampRowIndex(from);
            to = ClampRowIndex(to);

            // 下から上も、上から下もインデックスをシフトさせてfrom->toにする
            for (int i = from; i <= to; i++)
            {
                inSelection.Add(visibleEntries[i]);
            }

            return inSelection;
        }




        // ドラッグ範囲内っぽいことを示すためのフェイクハイライト
        // ドラッグ範囲内にかかってるエントリーを探すのは1度で済ませる
        void HighlightSelected()
        {
            // The set compares by reference, so the lookup does not depend on how FileEntry
            // defines equality.
            var inSelection = new HashSet<FileEntry>(GetEntryInSelection(), ReferenceEqualityComparer.Instance);

            foreach (var entry in visibleEntries)
            {
                entry.FakeHighlight = inSelection.Contains(entry);
            }
        }

        void RemoveHighlight()
        {
            foreach (var entry in visibleEntries)
            {
                entry.FakeHighlight = false;
            }
        }

        // ドラックで選択された部分を選択済み状態にする
        void SelectHighlighted()
        {
            foreach (var entry in GetEntryInSelection())
            {
                entry.IsSelected = true;
            }

            UpdateContextMenu();
        }

        void ToggleHighlighted()
        {
            foreach (var entry in GetEntryInSelection())
            {
                entry.IsSelected = !entry.IsSelected;
            }

            UpdateContextMenu();
        }

        /// <summary>
        /// Shift-click range selection from the anchor row to the clicked row; it only acts when
        /// the anchor row is selected and the press covers exactly one row. The caller runs
        /// UpdateContextMenu afterwards.
        /// </summary>
        void ShiftHighligt()
        {
            if (lasthighlightFocusIndex >= visibleEntries.Count || lasthighlightFocusIndex < 0)
            {
                return;
            }

            if (!visibleEntries[lasthighlightFocusIndex].IsSelected)
            {
                return;
            }

            // This call also moves highlightFocusIndex to the clicked row, which the min and max
            // below then read.
            if (GetEntryInSelection().Count != 1)
            {
                return;
            }

            // Example: anchor 2, click on row 6, so rows 2 to 6 are selected; clicking row 0
            // instead selects rows 0 to 2.
            int minNumber = lasthighlightFocusIndex < highlightFocusIndex ? lasthighlightFocusIndex : highlightFocusIndex;
            int maxNumber = lasthighlightFocusIndex > highlightFocusIndex ? lasthighlightFocusIndex : highlightFocusIndex;
            if (maxNumber >= visibleEntries.Count)
            {
                maxNumber = visibleEntries.Count - 1;
            }

            for (int i = minNumber; i <= maxNumber; i++)
            {
                visibleEntries[i].IsSelected = true;
            }
        }

        /// <summary>
        /// Walks allEntries rather than visibleEntries, so entries hidden by the filter are cleared
        /// too.
        /// </summary>
        public void DeselectAll(FileEntry except = null)
        {
            foreach(var entry in allEntries)
            {
                if (entry != except)
                {
                    entry.IsSelected = false;
                }
            }

            UpdateContextMenu();
        }

        public void SelectAll()
        {
            foreach (var entry in visibleEntries)
            {
                entry.IsSelected = true;
            }
            UpdateContextMenu();
        }
        #endregion

        void ResethighlightFocusIndex()
        {
            highlightFocusIndex = 0;
            lasthighlightFocusIndex = 0;
        }

        /// <summary>
        /// direction true moves down one row and false moves up, clamped at both ends. No modifier:
        /// only the new row ends up selected and the anchor follows. Shift: both the old and new
        /// rows get selected. Ctrl: focus and anchor move and the selection is untouched. Shift
        /// with Ctrl: the old row is selected and the new one is not.
        /// </summary>
        public void MoveHighlightIndex(bool direction, bool shift, bool contrl)
        {
            // 空リストなら動かさない
            if (visibleEntries.Count == 0)
            {
                return;
            }

            // The focus can be past the end after the list shrinks, so it is pulled back before
            // use.
            if (highlightFocusIndex >= visibleEntries.Count)
            {
                highlightFocusIndex = visibleEntries.Count - 1;
            }

            // ちょっと処理順おかしいかも
            if (shift)
            {
                visibleEntries[highlightFocusIndex].IsSelected = true;
            }

            int value = direction == true ? 1 : -1;

            int tmp = highlightFocusIndex + value;
            if (tmp < 0)
            {
                tmp = 0;
            }

            if (tmp > visibleEntries.Count - 1)
            {
                tmp = visibleEntries.Count - 1;
            }

            highlightFocusIndex = tmp;

            RemoveHighlight();
            visibleEntries[highlightFocusIndex].FakeHighlight = true;
            // Keeps the focused row realized and in view.
            itemsControl.ScrollIntoView(highlightFocusIndex);

            if (shift == true && contrl == true)
            {
                return;
            }

            if (shift == true)
            {
                visibleEntries[highlightFocusIndex].IsSelected = true;
            }

            if (contrl == true)
            {
                lasthighlightFocusIndex = highlightFocusIndex;
            }

            if (contrl == false && shift == false)
            {
                // 特殊。Highligtindex目線で有効にしてるのでDeselectAllできない
                DeselectAll(visibleEntries[highlightFocusIndex]);
                lasthighlightFocusIndex = highlightFocusIndex;
                visibleEntries[highlightFocusIndex].IsSelected = true;
            }

            UpdateContextMenu();
        }

        /// <summary>
        /// Acts on the focused row: with no modifier it becomes the only selection, Ctrl toggles
        /// it, Shift selects it, and Shift with Ctrl does nothing. UpdateContextMenu is not called
        /// here.
        /// </summary>
        public void KeyboardhighlightOperation(bool shift, bool contrl)
        {
            if (shift == true && contrl == true)
            {
                return;
            }

            if (visibleEntries.Count == 0)
            {
                return;
            }

            if (highlightFocusIndex >= visibleEntries.Count)
            {
                highlightFocusIndex = visibleEntries.Count - 1;
            }

            if (shift == false && contrl == false)
            {
                DeselectAll();
            }

            // With no modifier, DeselectAll has just cleared the row, so toggling selects it.
            visibleEntries[highlightFocusIndex].IsSelected = shift ? true : !visibleEntries[highlightFocusIndex].IsSelected;
        }


        #region Find List
        /// <summary>
        /// Searches allEntries, so entries hidden by the filter can be returned;
        /// ScrollEntryIntoView does nothing for them.
        /// </summary>
        public FileEntry FindEntryByPath(StoragePath path)
        {
            foreach (var entry in allEntries)
            {
                if (entry.Item.Path.Equals(path))
                {
                    return entry;
                }
            }

            return null;
        }

        public void ScrollEntryIntoView(FileEntry entry)
        {
            int index = visibleEntries.IndexOf(entry);

            if (index < 0)
            {
                return;
            }

            itemsControl.ScrollIntoView(index);
        }
        #endregion


        // 選択中のエントリ同士をくっつけるために端の角丸をリストの並びで決め直す
        void UpdateItemBorder()
        {
            if (!GroupSelected)
            {
                return;
            }

            for (int i = 0; i < visibleEntries.Count; i++)
            {
                FileEntry entry = visibleEntries[i];
                if (!entry.IsSelected)
                {
                    entry.CornerRadius = null;
                    continue;
                }

                double topLeft = fileEntryTheme.CornerRadius.TopLeft;
                double topRight = fileEntryTheme.CornerRadius.TopRight;
                double bottomLeft = fileEntryTheme.CornerRadius.BottomLeft;
                double bottomRight = fileEntryTheme.CornerRadius.BottomRight;

                if (i != 0 && visibleEntries[i - 1].IsSelected)
                {
                    topLeft = 0;
                    topRight = 0;
                }
                if (i + 1 < visibleEntries.Count && visibleEntries[i + 1].IsSelected)
                {
                    bottomLeft = 0;
                    bottomRight = 0;
                }

                entry.CornerRadius = new CornerRadius(topLeft, topRight, bottomLeft, bottomRight);
            }
        }

        #region ContextMenu
        /// <summary>
        /// Ordered pairs of a test and a flyout builder over the selected entries; the first test
        /// that returns true decides the menu.
        /// </summary>
        public List<(Func<List<FileEntry>, bool>,  Func<List<FileEntry>, MenuFlyout>)> ContextMenuInstructions { get; set; }

        // SelectedFileEntryとIsSelectedのリストに影響を与えるコードを追加したときは
        // UpdateContextMenu()を呼ぶのをお忘れなく
        void UpdateContextMenu()
        {
            ContextFlyout = null;
            UpdateItemBorder();

            // ドラッグ中はReleased時に順次　都度読み込むのはコストがかかる 今回だけ見れば選択操作で開かないので問題ない、はず

            if (isMouseDown || ContextMenuInstructions == null)
            {
                return;
            }


            var selectEntry = SelectedFileEntry();

            foreach (var (criteria, menuConstractor) in ContextMenuInstructions)
            {
                if (criteria.Invoke(selectEntry))
                {
                    ContextFlyout = menuConstractor.Invoke(selectEntry);
                    return;
                }

            }
        }

        #endregion
        #region UI
        /// <summary>
        /// The canvas sits above the list in the same grid cell and ignores hit tests, so it draws
        /// the band while every pointer event still reaches the list.
        /// </summary>
        void LoadUI()
        {
            // ベースのListBox
            itemsControl = new FileEntryItemsControl(fileEntryTheme)
            {
                Background = Brushes.Transparent,
                Focusable = true
            };

            // The empty area of the list shares the entries' press handler; there the sender is
            // the list, not a FileEntry.
            itemsControl.PointerPressed += Entry_EmptySpaceClick;
            itemsControl.PointerMoved += ItemList_PointerMoved;
            itemsControl.PointerReleased += ItemList_PointerReleased;

            itemsControl.Scrolled += (s, e) =>
            {
                // Stores the time of the latest scroll on the shared theme.
                fileEntryTheme.LastScrollTick = Environment.TickCount64;

                // ドラッグ中だけ
                if (isMouseDown)
                {
                    // Scrolling moves the rows under the fixed list-coordinate points, so the band
                    // is projected into the viewport again.
                    RefreshSelectionBand();
                }
            };


            Canvas = new SkiaCanvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false,
                RenderToCanvas = CanvasDraw
            };

            var ListGrid = new Grid();
            ListGrid.Children.Add(itemsControl);
            ListGrid.Children.Add(Canvas);       // ドラッグ範囲ボックス描画用Canvas
            Content = ListGrid;
        }
        #endregion


        #region Function


        /// <summary>
        /// Ends any press or drag state; called on release, by ClearList and after a sync.
        /// </summary>
        public void ResetFlags()
        {
            isMouseDown = false;
            isMoveOperation = false;
            isDragAndDropTriggered = false;
        }


        #endregion


        /// <summary>
        /// Creates a FileEntry for one listed item and wires its clicks, double tap and
        /// more-options button to this list's handlers.
        /// </summary>
        FileEntry CreateNewFileEntry(StorageInterface.DirectoryListItem entryItem)
        {



            FileEntry fileEntry = new(entryItem);

            // 名前部分のキャッチ
            fileEntry.NameClick += (s, e) =>
            {
                // Marks the press as a possible move of the selection instead of the start of a
                // band.
                isMoveOperation = true;
            };


            // FileEntry内空白部分（サムネイル、アイコンの部分の右）
            fileEntry.EmptySpaceClick += Entry_EmptySpaceClick;

            // 右下の選択チェックボタンのクリック 全体に適応されるはずのジェスチャーなのでここ
            fileEntry.SelectionButtonClick += Entry_SelectionButtonClick;

            // ダブルクリック（ファイルを開く、フォルダに入るで実行）
            fileEntry.DoubleTapped += Entry_DoubleTapped;

            // 右下の縦に３つ点のボタン
            fileEntry.MoreOptionsClick += Entry_MoreOptionsClick;

            return fileEntry;
        }

        // リストの空白部分やエントリーが押されたときの選択操作
        // 入力欄の中を押したときはフォーカスを奪わない
        void Entry_EmptySpaceClick(object sender, PointerPressedEventArgs e)
        {
            var pointerPoint = e.GetCurrentPoint(itemsControl);
            startPoint = ToListPoint(pointerPoint.Position);
            endPoint = startPoint;
            LastPointerPressedEventArgs = e;

            // Focus moves to the list unless the press came from inside a TextBox, so a rename box
            // keeps its caret.
            if (e.Source is not Visual source || source.FindAncestorOfType<TextBox>(true) == null)
            {
                itemsControl.Focus();
            }

            // With no sender, only the point and focus are updated.
            if (sender == null)
            {
                return;
            }

            e.Handled = true;

            // 左以外のボタンは押されたエントリーだけを選択状態にする
            if (!pointerPoint.Properties.IsLeftButtonPressed)
            {
                if (sender is not FileEntry clickedEntry)
                {
                    return;
                }

                lastClickedFileEntry = clickedEntry;

                if (!clickedEntry.IsSelected)
                {
                    DeselectAll(clickedEntry);
                    clickedEntry.IsSelected = true;
                }

                UpdateContextMenu();
                return;
            }

            bool isShiftPressed = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            bool isCtrlPressed = e.KeyModifiers.HasFlag(FileExplorer_.GetCommandModifier());

            // Shift with Ctrl together is ignored.
            if (isShiftPressed && isCtrlPressed)
            {
                return;
            }

            isAreaAddOperation = !isCtrlPressed;

            if (!isMoveOperation)
            {
                isMouseDown = true;
                RefreshSelectionBand();
            }

            if (isShiftPressed)
            {
                ShiftHighligt();
            }

            if (sender is not FileEntry fileEntry)
            {
                if (!isShiftPressed && !isCtrlPressed)
                {
                    DeselectAll();
                }
                return;
            }

            lastClickedFileEntry = fileEntry;

            if (!isShiftPressed && !isCtrlPressed)
            {
                // A plain press on an unselected entry, or on a selected one outside its name,
                // makes it the only selection; a press on the name of a selected entry keeps the
                // group so that it can be dragged.
                if (!fileEntry.IsSelected || !isMoveOperation)
                {
                    DeselectAll(fileEntry);
                }
                fileEntry.IsSelected = true;
            }

            UpdateContextMenu();
        }

        // ユーザーが選択中のモードならドラック操作を許可する
        // ただしUIButtonや入力欄が選択されてるならダメ
        // ドラック操作を開始するかは細かい判定は持っていないのでコール先にどうぞ
        void ItemList_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            var properties = e.GetCurrentPoint(itemsControl).Properties;

            if (selectionButtonPressed || moreOptionsButtonPressed)
            {
                // この場合はただのボタンのReleaseなのでここで処理終了
                moreOptionsButtonPressed = false;
                selectionButtonPressed = false;             // ListView解除
                return;
            }


            // The left button still being down means a different button was released.
            if (properties.IsLeftButtonPressed)
            {
                return;
            }

            // ドラックで囲われているドキュメントのハイライト表示状態を選択状態に移行させる
            if (isAreaAddOperation)
            {
                SelectHighlighted();
            }
            else
            {
                ToggleHighlighted();
            }

           
            bool isShiftPressed = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            bool isCtrlPressed = e.KeyModifiers.HasFlag(FileExplorer_.GetCommandModifier());


            // 選択状態のままドラッグを行いなにも選択されてない場合は対象のエントリーのみに制限する
            if (isMoveOperation && !isDragAndDropTriggered && !isShiftPressed && !isCtrlPressed && lastClickedFileEntry != null)
            {
                DeselectAll(lastClickedFileEntry);
                lastClickedFileEntry.IsSelected = true;
            }

            // Runs before RefreshSelectionBand, so CanvasDraw sees isMouseDown false and draws
            // nothing, which erases the band.
            ResetFlags();

            // ドラッグ範囲を消し去る
            RefreshSelectionBand();
            RemoveHighlight();
            // The row under the release becomes the anchor for the next Shift press.
            lasthighlightFocusIndex = highlightFocusIndex;
            UpdateContextMenu();
        }


        #region DragAndDrop
        /// <summary>
        /// Raised with the original press arguments once a press on a selected name has moved more
        /// than 20 pixels.
        /// </summary>
        public event EventHandler<PointerPressedEventArgs> StartDragAndDrop;
        #endregion

        /// <summary>
        /// Tracks the band end in list coordinates and, once a name press moves far enough, starts
        /// drag-and-drop.
        /// </summary>
        private void ItemList_PointerMoved(object sender, PointerEventArgs e)
        {
            // MoveイベントはリストのPointer情報を使う
            var pointerPoint = e.GetCurrentPoint(itemsControl);
            endPoint = ToListPoint(pointerPoint.Position);

            if (isMouseDown)
            {
                // ドラッグ中の操作
                RefreshSelectionBand();          // ドラック範囲表示に更新操作
                HighlightSelected();             // ドラック範囲の選択予定ハイライト表示
            }

            // The distance is in list pixels: a press at Y 100 that reaches Y 125 at the same X is
            // 25 away, which starts the drag.
            if (isMoveOperation && Point.Distance(startPoint, endPoint) > 20 && !isDragAndDropTriggered)
            {
                isDragAndDropTriggered = true;
                StartDragAndDrop.Invoke(this, LastPointerPressedEventArgs);
            }
        }

        public event EventHandler<EventArgs> EntryDoubleClick;

        // this event will pop twice when double tapped
        private void Entry_DoubleTapped(object sender, TappedEventArgs e)
        {
            // A double tap that lands on the selection button is not treated as opening the entry.
            if (selectionButtonPressed)
            {
                return;
            }
            EntryDoubleClick?.Invoke(sender, e);
            UpdateContextMenu();
        }

        bool moreOptionsButtonPressed = false;

        #region ContextMenu

        /// <summary>
        /// Makes a right-pressed entry the selection if it was not already selected. It then shows
        /// either the flyout built for the whole selection or one built just for this entry,
        /// depending on the theme. The flag makes the matching release be ignored.
        /// </summary>
        void Entry_MoreOptionsClick(object sender, PointerPressedEventArgs e)
        {
            moreOptionsButtonPressed = true;

            if (sender is not FileEntry fileentry)
            {
                return;
            }

            if (!fileentry.IsSelected)
            {
                DeselectAll(fileentry);
                fileentry.IsSelected = true;
                UpdateContextMenu();
            }

            // The flyout anchors to the entry's button, or to the list when the entry has none.
            var control = fileentry.MoreOptionsButton ?? this;

            
            // This shows the flyout UpdateContextMenu built for the current selection; with no
            // matching rule ContextFlyout is null and nothing opens.
            if (fileEntryTheme.MoreOptionsCapturesSelected)
            {
                ContextFlyout?.ShowAt(control);
                return;
            }

            List<FileEntry> selected = [fileentry];

            // Builds a menu for this one entry from the first rule whose test accepts it.
            foreach (var (condition, menu) in ContextMenuInstructions)
            {

                if (condition.Invoke(selected) == true)
                {
                    menu.Invoke(selected).ShowAt(control);
                    return;
                }
            }
        }
        #endregion


        #region Scroll
        // 実ピクセルではなく行ベースでドラッグ座標を持つ。幅はViewportの値なのでそのまま、Y方向は行単位に直して保持する。
        double ScrollY => itemsControl.Scroll is { } scroll ? scroll.Offset.Y : 0;


        // 基準になる行と、それがViewport上で描かれている高さ（一番Y原点に近い行、各エントリが縦幅=itemPitchで貼り付くので各行が重なる心配はない）
        bool TryGetAnchorRow(out int index, out double top)
        {
            index = 0;
            top = 0;

            var containers = itemsControl.GetRealizedContainers();

            if (containers == null)
            {
                return false;
            }

            bool found = false;

            foreach (var container in containers)
            {
                var point = container.TranslatePoint(new Point(), itemsControl);

                // Containers that cannot be placed relative to the list are skipped.
                if (point == null)
                {
                    continue;
                }

                var rowIndex = itemsControl.IndexFromContainer(container);

                if (rowIndex < 0)
                {
                    continue;
                }

                if (!found || point.Value.Y < top)
                {
                    index = rowIndex;
                    top = point.Value.Y;
                    found = true;
                }
            }

            return found;
        }

        // Viewport座標 → リスト座標（ドラッグ操作は行ベースで保持するためここだけをくぐる）
        Point ToListPoint(Point viewportPoint)
        {
            // 何も映っていないときはスクロールそのものがリスト座標
            if (!TryGetAnchorRow(out int index, out double top))
            {
                return new Point(viewportPoint.X, viewportPoint.Y + ScrollY);
            }

            // 基準行からのピクセル差を、基準行のインデックスに足して行座標にする
            return new Point(viewportPoint.X, index * fileEntryTheme.ItemPitch + (viewportPoint.Y - top));
        }

        // リスト座標 → Viewport座標（描画用の補正済みY。上端にある行から測る）
        double ToViewportY(double listY)
        {
            if (!TryGetAnchorRow(out int index, out double top))
            {
                return listY - ScrollY;
            }

            return top + (listY - index * fileEntryTheme.ItemPitch);
        }

        /// <summary>
        /// X is used as is, since horizontal scrolling is disabled; only Y is converted back to the
        /// viewport before the canvas repaints.
        /// </summary>
        void RefreshSelectionBand()
        {
            // 外から変えない限りスクロールに対して固定、次のPointerMoveが呼ばれるまで

            // 描画用に高さをViewport座標へ戻す。自動スクロール中に固定しっぱなしにしないため
            (bandDrawStart, bandDrawEnd) = (new Point(startPoint.X, ToViewportY(startPoint.Y)), new Point(endPoint.X, ToViewportY(endPoint.Y)));

            Canvas.InvalidateVisual();
        }
        #endregion

        #region ByCanvas
        /// <summary>
        /// Draws only while a band drag is active. It fills the band with translucent white, then
        /// strokes each edge twice: solid in the primary text color, then dashed in the accent
        /// color on top, so the two colors alternate along the outline.
        /// </summary>
        void CanvasDraw(SKCanvas canvas)
        {
            if (!isMouseDown)
            {
                return;
            }

            SKPoint sKPoint1 = new((float)bandDrawStart.X, (float)bandDrawStart.Y);
            SKPoint sKPoint2 = new((float)bandDrawEnd.X, (float)bandDrawStart.Y);
            SKPoint sKPoint3 = new((float)bandDrawEnd.X, (float)bandDrawEnd.Y);
            SKPoint sKPoint4 = new((float)bandDrawStart.X, (float)bandDrawEnd.Y);

            SKPaint backgroundPaint = new()
            {
                Style = SKPaintStyle.Fill,
                Color = SKColors.White.WithAlpha(40)
            };

            // Built from opposite corners, so the start and end order follows the drag direction.
            SKRect bandRect = new(sKPoint1.X, sKPoint1.Y, sKPoint3.X, sKPoint3.Y);

            canvas.DrawRect(bandRect, backgroundPaint);

            SKPaint whiteLine = new()
            {
                StrokeWidth = 2,
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(fileEntryTheme.PrimaryTextColor.ToUInt32()),
                StrokeCap = SKStrokeCap.Butt,
            };

            SKPaint blueLine = new()
            {
                StrokeWidth = 2,
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(fileEntryTheme.PrimaryAccentColor.ToUInt32()),
                StrokeCap = SKStrokeCap.Butt,
                PathEffect = SKPathEffect.CreateDash([pathDashSize, pathDashSize], 0),
            };

            canvas.DrawLine(sKPoint1, sKPoint2, whiteLine);
            canvas.DrawLine(sKPoint1, sKPoint2, blueLine);
            canvas.DrawLine(sKPoint2, sKPoint3, whiteLine);
            canvas.DrawLine(sKPoint2, sKPoint3, blueLine);
            canvas.DrawLine(sKPoint3, sKPoint4, whiteLine);
            canvas.DrawLine(sKPoint3, sKPoint4, blueLine);
            canvas.DrawLine(sKPoint4, sKPoint1, whiteLine);
            canvas.DrawLine(sKPoint4, sKPoint1, blueLine);
        }

        /// <summary>
        /// A left press on the entry's selection button sets the flag that makes the following
        /// release and double tap be ignored, and marks the event handled.
        /// </summary>
        void Entry_SelectionButtonClick(object sender, PointerPressedEventArgs e)
        {
            var properties = e.GetCurrentPoint(itemsControl).Properties;

            if (!properties.IsLeftButtonPressed)
            {
                return;
            }

            selectionButtonPressed = true;
            e.Handled = true;

            // フラグを渡してContextMenu側は全体集合から直すまで
            UpdateContextMenu();
        }

        /// <summary>
        /// ItemsControl whose template is a vertically scrolling ScrollViewer over a virtualizing
        /// stack panel. It exposes the ScrollViewer and a Scrolled event, and shows each FileEntry
        /// through one kind of recycled FileEntryView.
        /// </summary>
        internal class FileEntryItemsControl : ItemsControl
        {
            private readonly FileEntryTheme theme;

            public ScrollViewer Scroll { get; private set; }

            public FileEntryItemsControl(FileEntryTheme entryTheme)
            {
                theme = entryTheme;

                // 行はVirtualizingStackPanelで描かれる。これを使う限り表示中の行だけが実体を持つ
                ItemsPanel = new FuncTemplate<Panel>(() => new VirtualizingStackPanel());

                Template = new FuncControlTemplate<FileEntryItemsControl>((parent, scope) =>
                {
                    var scroll = new ScrollViewer
                    {
                        Name = "PART_ScrollViewer",
                        Background = Brushes.Transparent,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                        Content = new ItemsPresenter
                        {
                            Name = "PART_ItemsPresenter",
                            ItemsPanel = parent.ItemsPanel
                        }.RegisterInNameScope(scope)
                    };

                    return scroll.RegisterInNameScope(scope);
                });
            }

            public event EventHandler<EventArgs> Scrolled;
            protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
            {
                base.OnApplyTemplate(e);

                // On a re-applied template, the handler is first removed from the old ScrollViewer
                // so Scrolled is not raised twice.
                if (Scroll != null)
                {
                    Scroll.ScrollChanged -= Scroll_ScrollChanged;
                }

                Scroll = e.NameScope.Find<ScrollViewer>("PART_ScrollViewer");

                if (Scroll != null)
                {
                    Scroll.ScrollChanged += Scroll_ScrollChanged;
                }
            }

            private void Scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
            {
                Scrolled?.Invoke(this, EventArgs.Empty);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                // 上下左右とHome/End/PageUp/PageDownは既定のフォーカス移動に渡さない
                if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Home || e.Key == Key.End || e.Key == Key.PageUp || e.Key == Key.PageDown)
                {
                    // Returning without calling base skips the default ItemsControl handling of
                    // these keys.
                    return;
                }

                base.OnKeyDown(e);
            }

            // 行はFileEntryViewの実体を使い回して出す
            protected override Control CreateContainerForItemOverride(object item, int index, object recycleKey)
            {
                return new FileEntryView();
            }

            /// <summary>
            /// Returning true gives every item a container, and the single fixed key lets any
            /// FileEntryView be reused for any entry.
            /// </summary>
            protected override bool NeedsContainerOverride(object item, int index, out object recycleKey)
            {
                // 実体は1種類しか無いので使い回しに出す印は固定
                recycleKey = "fileEntry";
                return true;
            }

            /// <summary>
            /// Each time a recycled view is given an item, it is pointed at that entry and the
            /// shared theme.
            /// </summary>
            protected override void PrepareContainerForItemOverride(Control container, object item, int index)
            {
                if (container is not FileEntryView view)
                {
                    return;
                }

                if (item is not FileEntry entry)
                {
                    return;
                }

                view.DataContext = entry;
                view.Bind(entry, theme);
            }

            protected override void ClearContainerForItemOverride(Control container)
            {
                // 他の行に取る前に紐付けを切る。片付けが無いと前の行のThumbnailが別の行に残る
                if (container is FileEntryView view)
                {
                    view.Unbind();
                    view.DataContext = null;
                }
            }
        }

        /// <summary>
        /// A control that draws nothing itself; on each render it passes its bounds and the
        /// RenderToCanvas callback to a custom draw operation.
        /// </summary>
        class SkiaCanvas : UserControl
        {
            /// <summary>
            /// The default callback does nothing, so the control draws nothing until LoadUI sets
            /// CanvasDraw.
            /// </summary>
            public Action<SKCanvas> RenderToCanvas = (SKCanvas) => { };

            public override void Render(DrawingContext context)
            {
                context.Custom(new CustomDrawOp(new Avalonia.Rect(0, 0, Bounds.Width, Bounds.Height), RenderToCanvas));
            }
        }
        #endregion
    }
}
