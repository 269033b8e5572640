/*
 * Runs the main window of a read-only folder watcher. The Configure dialog builds a WatchConfig,
 * saves it through ConfigManager and hands it to FileWatcher.StartAsync. The watcher raises its
 * events on background threads, and each handler re-posts the work onto the UI thread through the
 * dispatcher queue captured in the constructor. The UI-side handlers update the watcher's
 * FileEntry tree, rebuild the flat tree list, prepend change-log rows and refresh the baseline
 * size read from DiffEngine. Viewer tabs are tracked by full path in two parallel dictionaries,
 * and their pages are disposed on tab close, restart, stop and window close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TheWatchover.Models;
using TheWatchover.Services;
using TheWatchover.Views;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace TheWatchover;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Owns the scanned FileEntry tree (Root) and the active Config. The tree handlers read both,
    /// so they only make sense after a scan has completed.
    /// </summary>
    private readonly FileWatcher _watcher = new();
    private readonly ConfigManager _configManager = new();
    /// <summary>
    /// Keyed by the full path from Path.GetFullPath, ignoring case, so two spellings of one file
    /// reuse the same tab. OpenFileViewer and ViewerTabs_TabCloseRequested add and remove entries
    /// here and in _openPages together.
    /// </summary>
    private readonly Dictionary<string, TabViewItem> _openTabs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the page object behind each tab's content so it can be disposed. A tab's Content is
    /// only page.Content, so without this map the page itself could not be reached.
    /// </summary>
    private readonly Dictionary<string, FileViewerPage> _openPages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Brushes shared by the tree list and the change log so a state shows the same colour in both
    /// places. Unchanged, Reloaded and any other state fall back to UnchangedFg.
    /// </summary>
    private static readonly SolidColorBrush UnchangedFg = new(Windows.UI.Color.FromArgb(255, 210, 210, 210));
    private static readonly SolidColorBrush CreatedColor = new(Windows.UI.Color.FromArgb(255, 46, 194, 126));
    private static readonly SolidColorBrush ModifiedColor = new(Windows.UI.Color.FromArgb(255, 255, 163, 72));
    private static readonly SolidColorBrush DeletedColor = new(Windows.UI.Color.FromArgb(255, 224, 27, 36));
    private static readonly FontFamily MonoFont = new("Consolas");

    /// <summary>
    /// Captured on the UI thread in the constructor. The background watcher callbacks post through
    /// it because XAML elements may only be touched from that thread.
    /// </summary>
    private DispatcherQueue? _dispatcherQueue;
    /// <summary>
    /// Created lazily by the first ShowNotification call and reused afterwards. The Closed handler
    /// stops it.
    /// </summary>
    private DispatcherTimer? _notificationTimer;

    /// <summary>
    /// Sets up the window chrome, subscribes to the watcher and optionally starts watching the
    /// saved configuration right away.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        Title = "TheWatchover";
        ExtendsContentIntoTitleBar = true;
        // With content extended into the title bar, AppTitleBar acts as the drag region in place
        // of the system caption.
        SetTitleBar(AppTitleBar);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1200, 800));
        AppWindow.SetIcon("Assets/TheWatchover.ico");

        // Must run here, on the thread that creates the window, so the queue is the UI thread's
        // queue.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();

        // Wire watcher events
        _watcher.FileChanged += OnFileChanged_BackgroundThread;
        // All three handlers only enqueue work. None of them touches UI directly on the watcher's
        // thread.
        _watcher.ScanProgress += OnScanProgress_BackgroundThread;
        _watcher.ScanComplete += OnScanComplete_BackgroundThread;

        // Unsubscribes before disposing the watcher so no new callbacks are queued while teardown
        // runs. Open pages are disposed last.
        Closed += (_, _) =>
        {
            _notificationTimer?.Stop();
            _watcher.FileChanged -= OnFileChanged_BackgroundThread;
            _watcher.ScanProgress -= OnScanProgress_BackgroundThread;
            _watcher.ScanComplete -= OnScanComplete_BackgroundThread;
            _watcher.Dispose();
            DisposeAllPages();
        };

        SetupKeyboardShortcuts();

        // Auto-start with the saved configuration when requested at launch
        if (App.AutoStart && _configManager.Exists())
        {
            // Enqueued instead of awaited inline, so the load and start run after the constructor
            // has returned. A saved folder that is empty or no longer exists leaves the window
            // idle on its placeholder.
            _dispatcherQueue?.TryEnqueue(async () =>
            {
                var config = _configManager.Load();
                if (!string.IsNullOrEmpty(config.BaseFolder) && Directory.Exists(config.BaseFolder))
                    await StartWatchingAsync(config);
            });
        }
    }

    /// <summary>
    /// Registers Ctrl+O on the root grid to open the Configure dialog.
    /// </summary>
    private void SetupKeyboardShortcuts()
    {
        var ctrlO = new KeyboardAccelerator { Key = VirtualKey.O, Modifiers = VirtualKeyModifiers.Control };
        // Configure_Click never reads its sender or args, so null is passed for both.
        ctrlO.Invoked += (_, _) => Configure_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(ctrlO);
    }

    // ─── Configure dialog ────────────────────────────────────────────────────

    private async void Configure_Click(object sender, RoutedEventArgs e)
    {
        // ── Built-up state ───────────────────────────────────────────────────
        string selectedFolder = string.Empty;
        // selectedFolder above is the dialog's real result and is captured by the Browse handler
        // and the pre-fill step. The label only mirrors it. If it stays empty, Start Watching does
        // nothing.
        var folderLabel = new TextBlock { Text = "(none selected)", TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 8) };

        // ── Include/Exclude patterns ─────────────────────────────────────────
        var includeBox = new TextBox
        {
            AcceptsReturn = true,
            FontFamily = MonoFont,
            Height = 120,
            Text = string.Join("\n", WatchConfig.DefaultIncludePatterns()),
            PlaceholderText = "*.cpp\n*.cs\n*.py",
            Header = "Include patterns (one per line):"
        };
        // Shown above the include box in the panel. Both boxes start from the WatchConfig defaults
        // and are later overwritten by a saved config or a loaded preset.
        var excludeBox = new TextBox
        {
            AcceptsReturn = true,
            FontFamily = MonoFont,
            Height = 120,
            Text = string.Join("\n", WatchConfig.DefaultExcludePatterns()),
            PlaceholderText = "build/*\n.git/*",
            Header = "Exclude patterns (checked first):"
        };

        // ── Watch settings ───────────────────────────────────────────────────
        var recursiveSwitch = new ToggleSwitch
        {
            Header = "Watch subdirectories",
            IsOn = true
        };

        // ── Preset management ────────────────────────────────────────────────
        var presetCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "Select a preset..."
        };
        // Fills the combo and selects the first preset if any exist. This is why the Load and
        // Delete buttons can be enabled from the item count alone.
        RefreshPresetCombo(presetCombo);

        var loadPresetBtn = new Button
        {
            Content = "Load",
            IsEnabled = presetCombo.Items.Count > 0
        };
        // Loading a preset replaces a box only when that preset's list is non-empty. A preset with
        // no exclude patterns therefore keeps whatever excludes are currently typed.
        loadPresetBtn.Click += (_, _) =>
        {
            if (presetCombo.SelectedItem is not string name)
                return;
            var (inc, exc) = _configManager.LoadPreset(name);
            if (inc.Count > 0)
                includeBox.Text = string.Join("\n", inc);
            if (exc.Count > 0)
                excludeBox.Text = string.Join("\n", exc);
        };

        var deletePresetBtn = new Button
        {
            Content = "Delete",
            IsEnabled = presetCombo.Items.Count > 0
        };
        // Asks for confirmation, then deletes and refills the combo. Both buttons are then
        // disabled if no presets remain.
        deletePresetBtn.Click += async (_, _) =>
        {
            if (presetCombo.SelectedItem is not string name)
                return;
            var dialog = new ContentDialog
            {
                Title = "Delete Preset",
                Content = $"Delete preset \"{name}\"?",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                XamlRoot = Content.XamlRoot
            };
            // This second ContentDialog is opened while the Configure dialog is still showing on
            // the same XamlRoot.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                _configManager.DeletePreset(name);
                RefreshPresetCombo(presetCombo);
                loadPresetBtn.IsEnabled = presetCombo.Items.Count > 0;
                deletePresetBtn.IsEnabled = presetCombo.Items.Count > 0;
            }
        };

        var savePresetBtn = new Button { Content = "Save As Preset..." };
        // Saves the current text of both boxes under a name typed into a nested dialog.
        savePresetBtn.Click += async (_, _) =>
        {
            var nameBox = new TextBox { PlaceholderText = "Preset name" };
            var dialog = new ContentDialog
            {
                Title = "Save Preset",
                Content = nameBox,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                XamlRoot = Content.XamlRoot
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // The name is trimmed, and a blank name silently skips the save. Patterns go
                // through the same ParseLines filtering used when starting the watch.
                string name = nameBox.Text.Trim();
                if (!string.IsNullOrEmpty(name))
                {
                    var inc = ParseLines(includeBox.Text);
                    var exc = ParseLines(excludeBox.Text);
                    _configManager.SavePreset(name, inc, exc);
                    RefreshPresetCombo(presetCombo);
                    loadPresetBtn.IsEnabled = presetCombo.Items.Count > 0;
                    deletePresetBtn.IsEnabled = presetCombo.Items.Count > 0;
                }
            }
        };

        var presetRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        presetRow.Children.Add(presetCombo);
        presetRow.Children.Add(loadPresetBtn);
        presetRow.Children.Add(deletePresetBtn);

        var presetSection = new StackPanel { Spacing = 4 };
        presetSection.Children.Add(new TextBlock
        {
            Text = "Pattern Presets",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 0)
        });
        presetSection.Children.Add(presetRow);
        presetSection.Children.Add(savePresetBtn);

        // ── Folder picker button ─────────────────────────────────────────────
        var browseBtn = new Button { Content = "Browse..." };
        browseBtn.Click += async (_, _) =>
        {
            // The filter "*" is set along with picker initialization for the desktop app.
            var picker = new FolderPicker { FileTypeFilter = { "*" } };
            nint hWnd = WindowNative.GetWindowHandle(this);
            // WinRT pickers in a desktop WinUI app need the owning window handle before they can
            // be shown. Without this call PickSingleFolderAsync fails.
            InitializeWithWindow.Initialize(picker, hWnd);
            var folder = await picker.PickSingleFolderAsync();
            // A cancelled picker returns null, which leaves the earlier selection unchanged.
            if (folder is not null)
            {
                selectedFolder = folder.Path;
                folderLabel.Text = selectedFolder;
            }
        };

        // ── Pre-fill from saved config ───────────────────────────────────────
        if (_configManager.Exists())
        {
            // The saved config overrides the defaults field by field. Empty saved pattern lists
            // keep the defaults, while Recursive is always taken from the file.
            var saved = _configManager.Load();
            if (!string.IsNullOrEmpty(saved.BaseFolder))
            {
                selectedFolder = saved.BaseFolder;
                folderLabel.Text = selectedFolder;
            }
            if (saved.IncludePatterns.Count > 0)
                includeBox.Text = string.Join("\n", saved.IncludePatterns);
            if (saved.ExcludePatterns.Count > 0)
                excludeBox.Text = string.Join("\n", saved.ExcludePatterns);
            recursiveSwitch.IsOn = saved.Recursive;
        }

        // ── Build dialog content ─────────────────────────────────────────────
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "Folder to watch:" });
        panel.Children.Add(browseBtn);
        panel.Children.Add(folderLabel);
        panel.Children.Add(excludeBox);
        panel.Children.Add(includeBox);
        panel.Children.Add(presetSection);
        panel.Children.Add(recursiveSwitch);

        // The whole panel sits in a ScrollViewer capped at 550 pixels so the pattern boxes and
        // preset section stay reachable on small windows.
        var dialog = new ContentDialog
        {
            Title = "Configure Watch",
            Content = new ScrollViewer { Content = panel, MaxHeight = 550 },
            PrimaryButtonText = "Start Watching",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Cancel, or Start with no folder chosen, leaves the saved config and the running watch
        // untouched.
        if (result == ContentDialogResult.Primary && !string.IsNullOrEmpty(selectedFolder))
        {
            var config = new WatchConfig
            {
                BaseFolder = selectedFolder,
                Recursive = recursiveSwitch.IsOn,
                IncludePatterns = ParseLines(includeBox.Text),
                ExcludePatterns = ParseLines(excludeBox.Text)
            };

            // Saved before starting, so the next launch with auto-start picks up exactly these
            // settings.
            _configManager.Save(config);
            await StartWatchingAsync(config);
        }
    }

    /// <summary>
    /// Rebuilds the combo from ConfigManager.ListPresets. Any previous selection is dropped, and
    /// the first item is selected when one exists.
    /// </summary>
    private void RefreshPresetCombo(ComboBox combo)
    {
        combo.Items.Clear();
        foreach (string name in _configManager.ListPresets())
            combo.Items.Add(name);
        if (combo.Items.Count > 0)
            combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Tears down the previous watch and its tabs, pages, log and tree rows, then shows the
    /// scanning overlay. The overlay stays until OnScanComplete_BackgroundThread hides it or
    /// reports failure.
    /// </summary>
    private async Task StartWatchingAsync(WatchConfig config)
    {
        // The old watch is stopped before the UI lists are cleared and the new scan starts.
        _watcher.Stop();
        DisposeAllPages();
        // DisposeAllPages empties only the page map, so the tab map and the TabView items are
        // cleared here as well.
        _openTabs.Clear();
        ViewerTabs.TabItems.Clear();
        ChangeLogList.Items.Clear();
        FileTreeList.Items.Clear();

        PlaceholderPage.Visibility = Visibility.Collapsed;
        ScanningOverlay.Visibility = Visibility.Visible;
        ContentPanel.Visibility = Visibility.Collapsed;
        StopBtn.IsEnabled = true;
        // Only the last segment of the folder path goes into the title, for example C:\src\app
        // gives "TheWatchover — app".
        TitleText.Text = "TheWatchover — " + Path.GetFileName(config.BaseFolder);

        // Completion is reported through the ScanComplete event rather than through this task's
        // result.
        await _watcher.StartAsync(config);
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // The tree, the change log and the open tabs remain visible after stopping, and Stop is
        // disabled until the next start.
        _watcher.Stop();
        DisposeAllPages();
        StopBtn.IsEnabled = false;
        SubtitleText.Text = "Stopped";
        ShowNotification("Stopped watching", InfoBarSeverity.Informational);
    }

    // ─── Event handlers for watcher (background thread -> UI dispatch) ────────

    private void OnFileChanged_BackgroundThread(string path, ChangeState state)
    {
        // TryEnqueue's result is discarded. If the queue is null, the `?.` skips the call and the
        // event is not shown.
        _ = _dispatcherQueue?.TryEnqueue(() => OnFileChanged_UI(path, state));
    }

    private void OnScanProgress_BackgroundThread(int count, string currentPath)
    {
        _ = _dispatcherQueue?.TryEnqueue(() =>
        {
            // Invariant culture keeps the count free of locale digit grouping, for example "1500
            // files scanned…".
            ScanProgressText.Text = count.ToString(CultureInfo.InvariantCulture) + " files scanned…";
        });
    }

    private void OnScanComplete_BackgroundThread(bool success, int totalFiles)
    {
        // On failure the placeholder returns and Stop is disabled. On success the content panel is
        // shown and the tree is built from the freshly scanned Root.
        _ = _dispatcherQueue?.TryEnqueue(() =>
        {
            ScanningOverlay.Visibility = Visibility.Collapsed;
            if (!success)
            {
                PlaceholderPage.Visibility = Visibility.Visible;
                ContentPanel.Visibility = Visibility.Collapsed;
                StopBtn.IsEnabled = false;
                SubtitleText.Text = "Scan failed";
                ShowNotification("Failed to start watching", InfoBarSeverity.Error);
                return;
            }

            ContentPanel.Visibility = Visibility.Visible;
            SubtitleText.Text = totalFiles.ToString(CultureInfo.InvariantCulture) + " files monitored";
            PopulateFileTree();
            UpdateBufferSize();
            ShowNotification(totalFiles.ToString(CultureInfo.InvariantCulture) + " files loaded", InfoBarSeverity.Success);
        });
    }

    /// <summary>
    /// Reconciles a watcher event with the FileEntry tree, then rebuilds the tree list, logs the
    /// event and refreshes the buffer size. The logged and auto-open state can differ from the
    /// raised one: a Created event for a scanned file that DiffEngine holds a baseline for is
    /// treated as Modified.
    /// </summary>
    private void OnFileChanged_UI(string path, ChangeState state)
    {
        // Update FileEntry state in the tree
        FileEntry? entry = _watcher.Root.FindChild(path);

        // A Created event for a path already in the tree covers three cases. A Deleted entry that
        // reappears becomes Created. A file with a stored baseline becomes Modified, and the local
        // state is rewritten too. Anything else becomes Created.
        if (state == ChangeState.Created && entry is not null)
        {
            // FileEntry already exists from scan — handle restore/recreate cases
            if (entry.State == ChangeState.Deleted)
            {
                entry.State = ChangeState.Created;
            }
            else if (DiffEngine.Instance.HasBaseline(path))
            {
                entry.State = ChangeState.Modified;
                state = ChangeState.Modified;
            }
            else
            {
                entry.State = ChangeState.Created;
            }
        }
        else if (state == ChangeState.Created && entry is null)
        {
            // New file — add to tree
            FileEntry? parentEntry = FindParentEntry(path);
            // If the parent directory is not in the tree (for example a collapsed or unscanned
            // folder path), the new file is not added to the tree. It is still logged below.
            if (parentEntry is not null)
            {
                _ = parentEntry.AddChild(new FileEntry
                {
                    Path = path,
                    IsDirectory = false,
                    State = ChangeState.Created
                });
            }
        }
        else if (state == ChangeState.Deleted)
        {
            if (entry is not null)
                entry.State = ChangeState.Deleted;
        }
        else
        {
            // Any other raised state is copied onto an existing entry as is. Events for unknown
            // paths only reach the log.
            if (entry is not null)
                entry.State = state;
        }

        // The whole flat list is rebuilt on every event instead of patching a single row.
        PopulateFileTree();
        AddToChangeLog(path, state);
        UpdateBufferSize();

        // Auto-open viewer for Created/Modified files when AutoOpen is enabled
        bool shouldAutoOpen = (AutoOpenCheck.IsChecked ?? false)
            && (state == ChangeState.Created || state == ChangeState.Modified);
        if (shouldAutoOpen)
        {
            // If a tab for this path is already open, OpenFileViewer just selects it.
            OpenFileViewer(path);
        }
    }

    // ─── File tree population ────────────────────────────────────────────────

    private void PopulateFileTree()
    {
        // Rebuilds the flat ListView from Root, honouring the Modified-only checkbox. It is called
        // after every tree or filter change.
        FileTreeList.Items.Clear();
        bool modifiedOnly = ModifiedOnlyCheck.IsChecked ?? false;
        AddTreeEntries(_watcher.Root, _watcher.Config.BaseFolder, modifiedOnly);
    }

    /// <summary>
    /// Depth-first walk that flattens the tree into rows. Each row's indent is three spaces per
    /// depth level: a file at depth 2 gets six spaces before its icon. A collapsed directory
    /// contributes its own row but none of its children.
    /// </summary>
    private void AddTreeEntries(FileEntry entry, string baseFolder, bool modifiedOnly)
    {
        foreach (FileEntry child in entry.Children)
        {
            // In Modified-only mode, a child whose HasModifiedDescendant returns false is skipped
            // together with its whole subtree.
            if (modifiedOnly && !child.HasModifiedDescendant())
                continue;

            int depth = child.Depth(baseFolder);
            string indent = new(' ', depth * 3);
            string icon = child.IsDirectory ? "\U0001F4C1" : "\U0001F4C4"; // emoji escape
            Brush color = child.State switch
            {
                ChangeState.Created => CreatedColor,
                ChangeState.Modified => ModifiedColor,
                ChangeState.Deleted => DeletedColor,
                _ => UnchangedFg
            };

            var textBlock = new TextBlock
            {
                Text = $"{indent}{icon} {child.Name}",
                Foreground = color,
                FontFamily = MonoFont,
                FontSize = 12,
                Margin = new Thickness(4, 1, 4, 1),
                Tag = child.Path
            };

            FileTreeList.Items.Add(textBlock);

            if (child.IsDirectory && child.Expanded)
                AddTreeEntries(child, baseFolder, modifiedOnly);
        }
    }

    /// <summary>
    /// Clicking a directory row toggles its Expanded flag and rebuilds the list. Clicking a file
    /// row opens or focuses its viewer tab.
    /// </summary>
    private void FileTreeList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not TextBlock tb || tb.Tag is not string path)
            return;

        FileEntry? entry = _watcher.Root.FindChild(path);
        if (entry is null)
            return;

        if (entry.IsDirectory)
        {
            entry.Expanded = !entry.Expanded;
            PopulateFileTree();
        }
        else
        {
            OpenFileViewer(path);
        }
    }

    private void ModifiedOnlyCheck_Click(object sender, RoutedEventArgs e)
    {
        PopulateFileTree();
    }

    // ─── File viewer tabs ────────────────────────────────────────────────────

    private void OpenFileViewer(string path)
    {
        // Normalising to a full path makes the tab lookup and both dictionaries use one key per
        // file.
        string fullPath = Path.GetFullPath(path);

        if (_openTabs.TryGetValue(fullPath, out TabViewItem? existingTab))
        {
            ViewerTabs.SelectedItem = existingTab;
            return;
        }

        var page = new FileViewerPage(fullPath);
        // The page reports reloads back here so the tree highlight and the log can be updated.
        page.ReloadRequested += OnPageReloadRequested;

        // Tag keeps the full path for the close and double-tap handlers.
        var tabItem = new TabViewItem
        {
            Header = Path.GetFileName(fullPath),
            Content = page.Content,
            Tag = fullPath
        };

        ViewerTabs.TabItems.Add(tabItem);
        ViewerTabs.SelectedItem = tabItem;
        _openTabs[fullPath] = tabItem;
        _openPages[fullPath] = page;
    }

    /// <summary>
    /// After a page reload, the file's highlight is reset to Unchanged and a Reloaded row is added
    /// to the log.
    /// </summary>
    private void OnPageReloadRequested(string path)
    {
        // Reset highlight state in tree
        FileEntry? entry = _watcher.Root.FindChild(path);
        if (entry is not null)
            entry.State = ChangeState.Unchanged;

        PopulateFileTree();
        AddToChangeLog(path, ChangeState.Reloaded);
        UpdateBufferSize();
    }

    /// <summary>
    /// Disposes the page, removes the path from both maps, then removes the tab itself. A tab
    /// without a string Tag is only removed from the view.
    /// </summary>
    private void ViewerTabs_TabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        if (args.Tab.Tag is string path)
        {
            if (_openPages.TryGetValue(path, out FileViewerPage? page))
            {
                page.Dispose();
                _ = _openPages.Remove(path);
            }
            _ = _openTabs.Remove(path);
        }

        sender.TabItems.Remove(args.Tab);
    }

    // ─── Double-click in viewer to open in native app ────────────────────────

    private void ViewerTabs_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (ViewerTabs.SelectedItem is TabViewItem tabItem && tabItem.Tag is string path)
        {
            try
            {
                // The returned Process is disposed immediately. This only releases the handle and
                // leaves the launched application running. Any launch failure is swallowed.
                using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                }))
                {
                }
            }
            catch
            {
                // File might not exist anymore
            }
        }
    }

    // ─── Change log ──────────────────────────────────────────────────────────

    private void AddToChangeLog(string path, ChangeState state)
    {
        // Picks a symbol per state. Reloaded gets its own symbol but uses the unchanged colour
        // from the brush switch below.
        string icon = state switch
        {
            ChangeState.Created => "\u2795",
            ChangeState.Modified => "\u270F\uFE0F",
            ChangeState.Deleted => "\u274C",
            ChangeState.Reloaded => "\U0001F504",
            _ => "\u2022"
        };

        Brush color = state switch
        {
            ChangeState.Created => CreatedColor,
            ChangeState.Modified => ModifiedColor,
            ChangeState.Deleted => DeletedColor,
            _ => UnchangedFg
        };

        // Local wall-clock time, for example "14:03:27".
        string time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        string fileName = Path.GetFileName(path);

        // For modified files, append change summary
        string summaryText = "";
        if (state == ChangeState.Modified)
        {
            // Only Modified rows get a summary, and only when DiffEngine reports changes. The
            // summary text is whatever ChangeSummary's ToString produces.
            ChangeSummary summary = DiffEngine.Instance.GetChangeSummary(path);
            if (summary.HasChanges)
            {
                summaryText = $" {summary}";
            }
        }

        var textBlock = new TextBlock
        {
            Text = $"{time} {icon} {fileName}{summaryText}",
            Foreground = color,
            FontSize = 11,
            Margin = new Thickness(4, 2, 4, 2),
            TextWrapping = TextWrapping.Wrap,
            Tag = path
        };

        // Insert at top
        ChangeLogList.Items.Insert(0, textBlock);
    }

    private void ChangeLogList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The existence check makes rows for deleted files do nothing when clicked.
        if (e.ClickedItem is TextBlock tb && tb.Tag is string path && File.Exists(path))
        {
            OpenFileViewer(path);
        }
    }

    // ─── Clear highlights ────────────────────────────────────────────────────

    private void ClearHighlights_Click(object sender, RoutedEventArgs e)
    {
        // Resets every entry's state through ClearState. Change-log rows and open tabs are left as
        // they are.
        _watcher.Root.ClearState();
        PopulateFileTree();
        ShowNotification("All highlights cleared", InfoBarSeverity.Informational);
    }

    // ─── Buffer size reporting ───────────────────────────────────────────────

    private void UpdateBufferSize()
    {
        (long effective, long compressed) = DiffEngine.Instance.BaselineSizeInfo();
        // Compressed is the stored size; effective is the uncompressed size of the baselines.
        BufferSizeLabel.Text = $"Buffers: {FormatSize(compressed)} (effective {FormatSize(effective)})";
    }

    /// <summary>
    /// Uses 1024-based units with one decimal place. For example, 1023 gives "1023 B", 1536 gives
    /// "1.5 KB" and 1048576 gives "1.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 ? (bytes.ToString(CultureInfo.InvariantCulture) + " B")
        : bytes < 1048576 ? ((bytes / 1024.0).ToString("F1", CultureInfo.InvariantCulture) + " KB")
        : ((bytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MB");

    // ─── Helpers ─────────────────────────────────────────────────────────────

    private FileEntry? FindParentEntry(string filePath)
    {
        // Returns Root itself when the parent path equals Root.Path ignoring case, otherwise the
        // tree lookup result. GetDirectoryName gives null for a root path such as C:\, and so does
        // this method.
        string? parentPath = Path.GetDirectoryName(filePath);
        if (parentPath is null)
            return null;

        return string.Equals(parentPath, _watcher.Root.Path, StringComparison.OrdinalIgnoreCase)
            ? _watcher.Root
            : _watcher.Root.FindChild(parentPath);
    }

    private static List<string> ParseLines(string text) =>
        [.. text
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrEmpty(l) && !l.StartsWith('#'))];

    /// <summary>
    /// Disposes every tracked page and empties _openPages. The TabView items and _openTabs are left
    /// for the caller to handle.
    /// </summary>
    private void DisposeAllPages()
    {
        foreach (FileViewerPage page in _openPages.Values)
            page.Dispose();
        _openPages.Clear();
    }

    // ─── About dialog ────────────────────────────────────────────────────────

    private async void About_Click(object sender, RoutedEventArgs e)
    {
        // Describes the running .NET runtime, for example ".NET 8.0.x".
        string runtimeVersion = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

        // Get the executable's last write time (the real build time)
        string buildType = "Release";
        string buildTime = "Unknown";
        try
        {
            // Try multiple approaches for finding the executable path
            string? exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Assembly.Location is an empty string when the app is published as a single file. In
            // that case the process executable path is used instead.
            if (string.IsNullOrEmpty(exePath))
                exePath = Environment.ProcessPath ?? string.Empty;
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                // The executable's last write time stands in as the build time. If the path is
                // missing or access throws, buildTime stays "Unknown".
                var lastWrite = File.GetLastWriteTime(exePath);
                buildTime = lastWrite.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            // Fallback if file access fails
        }

        // This text is shown in a selectable monospace block so it can be copied.
        string debugInfo = $"Runtime: {runtimeVersion}\nBuild Type: {buildType}\nBuilt: {buildTime}";
        // The About dialog is built in code. The secondary-text brush comes from the application's
        // theme resources.
        ContentDialog dialog = new()
        {
            Title = "About TheWatchover",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "TheWatchover", FontSize = 18, FontWeight = FontWeights.Bold },
                    new TextBlock { Text = "Version 0.2.0" },
                    new TextBlock { Text = "A read-only file monitoring application that visualizes live changes to files and folders." },
                    new TextBlock
                    {
                        Text = "\u00A9 2025 Jordan Vale",
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                    },
                    new TextBlock { Text = "License: MIT" },
                    new TextBlock
                    {
                        Text = "Developers",
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 8, 0, 0)
                    },
                    new TextBlock
                    {
                        Text = "Jordan Vale <jordan.vale@mail.example>",
                        IsTextSelectionEnabled = true,
                        FontSize = 11,
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                    },
                    new TextBlock
                    {
                        Text = "Debug Info",
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 8, 0, 0)
                    },
                    new TextBlock
                    {
                        Text = debugInfo,
                        IsTextSelectionEnabled = true,
                        FontFamily = MonoFont,
                        FontSize = 11,
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                    }
                }
            },
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        _ = await dialog.ShowAsync();
    }

    /// <summary>
    /// Shows the message in the shared InfoBar and closes it 3 seconds after the most recent call.
    /// For example, one message at 0 s and another at 2 s keep the bar open until 5 s, showing the
    /// second text.
    /// </summary>
    private void ShowNotification(string message, InfoBarSeverity severity)
    {
        NotificationBar.Message = message;
        NotificationBar.Severity = severity;
        NotificationBar.IsOpen = true;

        // Auto-dismiss after 3 seconds.
        // Reuse the same timer by stopping it first.
        if (_notificationTimer is null)
        {
            // The Tick handler stops the timer before closing the bar, so each Start fires only
            // one close.
            _notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _notificationTimer.Tick += (_, _) =>
            {
                _notificationTimer.Stop();
                NotificationBar.IsOpen = false;
            };
        }
        else
        {
            // Stopping and then restarting below resets the countdown, so an earlier message's
            // timer cannot close a newer one early.
            _notificationTimer.Stop();
        }
        _notificationTimer.Start();
    }
}
