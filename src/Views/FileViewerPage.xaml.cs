/*
 * Shows one file's text in a WinUI view, either as numbered plain lines or as a colored line diff
 * against a baseline held by DiffEngine. The constructor builds a toolbar and an ItemsRepeater
 * inside a ScrollViewer, then calls LoadFile and SetupFileMonitor in that order. LoadFile chooses
 * the rendering. DisplayDiff records where each run of changed lines starts, and the previous/next
 * buttons cycle through those starts via ScrollToHunk. File change notifications are posted onto
 * the UI thread through the captured DispatcherQueue, and LoadFile reruns there while the Live
 * toggle is on. Reload adopts the file's current text as the new baseline, and Dispose stops the
 * watcher.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using TheWatchover.Models;
using TheWatchover.Services;

namespace TheWatchover.Views;

/// <summary>
/// Read-only file viewer with diff highlighting.
/// </summary>
public sealed class FileViewerPage : IDisposable
{
    private readonly string _filePath;
    /// <summary>
    /// Captured in the constructor, so the page must be built on a thread that has a
    /// DispatcherQueue. Watcher callbacks arrive off the UI thread, and all UI work they trigger is
    /// posted through this queue.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;
    private FileSystemWatcher? _fileMonitor;
    /// <summary>
    /// True while the repeater shows a diff. Together with _cachedContent it lets LoadFile skip
    /// rebuilding an identical diff.
    /// </summary>
    private bool _showingDiff;
    /// <summary>
    /// Volatile because it is read in the watcher callback on a background thread as well as on the
    /// UI thread.
    /// </summary>
    private volatile bool _disposed;
    
    // Diff colors
    private static readonly SolidColorBrush AddedBg = new(Windows.UI.Color.FromArgb(40, 50, 205, 50));
    private static readonly SolidColorBrush RemovedBg = new(Windows.UI.Color.FromArgb(40, 220, 50, 50));
    private static readonly SolidColorBrush AddedFg = new(Windows.UI.Color.FromArgb(255, 100, 220, 100));
    private static readonly SolidColorBrush RemovedFg = new(Windows.UI.Color.FromArgb(255, 255, 100, 100));
    private static readonly SolidColorBrush UnchangedFg = new(Windows.UI.Color.FromArgb(255, 210, 210, 210));
    private static readonly FontFamily MonoFont = new("Consolas");
    
    /// <summary>
    /// Raised after the Reload button has reset the baseline and rerun LoadFile. It carries this
    /// viewer's file path.
    /// </summary>
    public event Action<string>? ReloadRequested;
    
    public string FilePath => _filePath;
    
    /// <summary>
    /// The root grid, which the host places in its own layout. It is fully built before the
    /// constructor returns.
    /// </summary>
    public UIElement Content => _rootGrid;
    
    private readonly Grid _rootGrid;
    private readonly ScrollViewer _scrollViewer;
    private readonly ItemsRepeater _repeater;
    private readonly Button _reloadBtn;
    private readonly Button _prevDiffBtn;
    private readonly Button _nextDiffBtn;
    private readonly ToggleSwitch _liveToggle;
    /// <summary>
    /// The file text last rendered by LoadFile. It is compared only while a diff is showing.
    /// </summary>
    private string _cachedContent = string.Empty;
    
    /// <summary>
    /// Line indices where each diff hunk begins (first non-unchanged line after a gap).
    /// Used for prev/next diff navigation.
    /// </summary>
    private readonly List<int> _diffHunkStarts = new();
    
    /// <summary>
    /// Index into _diffHunkStarts of the currently-scrolled-to hunk.
    /// </summary>
    private int _currentHunkIndex = -1;
    
    /// <summary>
    /// Builds the whole element tree in code before loading, because LoadFile writes to _repeater
    /// and the diff buttons.
    /// </summary>
    public FileViewerPage(string filePath)
    {
        _filePath = filePath;
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        
        // --- Navigation buttons (column 0 of the toolbar) ---
        var navPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Padding = new Thickness(6),
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SolidBackgroundFillColorBaseBrush"]
        };
        
        // The diff navigation buttons below start disabled. LoadFile enables them only when it
        // renders a diff with changes.
        _reloadBtn = new Button { Content = new FontIcon { Glyph = "\uE72C", FontSize = 14 }, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleBarButtonStyle"] };
        ToolTipService.SetToolTip(_reloadBtn, "Reload file");
        AutomationProperties.SetName(_reloadBtn, "Reload file");
        _reloadBtn.Click += ReloadBtn_Click;
        navPanel.Children.Add(_reloadBtn);
        
        _prevDiffBtn = new Button { Content = new FontIcon { Glyph = "\uE70E", FontSize = 14 }, IsEnabled = false, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleBarButtonStyle"] };
        ToolTipService.SetToolTip(_prevDiffBtn, "Previous difference");
        AutomationProperties.SetName(_prevDiffBtn, "Previous difference");
        _prevDiffBtn.Click += PrevDiff_Click;
        navPanel.Children.Add(_prevDiffBtn);
        
        _nextDiffBtn = new Button { Content = new FontIcon { Glyph = "\uE70D", FontSize = 14 }, IsEnabled = false, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleBarButtonStyle"] };
        ToolTipService.SetToolTip(_nextDiffBtn, "Next difference");
        AutomationProperties.SetName(_nextDiffBtn, "Next difference");
        _nextDiffBtn.Click += NextDiff_Click;
        navPanel.Children.Add(_nextDiffBtn);
        
        // Spacer
        navPanel.Children.Add(new Border { HorizontalAlignment = HorizontalAlignment.Stretch, Width = 0 });
        
        // Live toggle
        var livePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        livePanel.Children.Add(new TextBlock { Text = "Live", VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
        // Starts on. It is read only in OnFileMonitorChanged, so turning it off stops automatic
        // reloads while the Reload button keeps working.
        _liveToggle = new ToggleSwitch
        {
            IsOn = true,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0
        };
        ToolTipService.SetToolTip(_liveToggle, "Enable/disable live updates when file changes");
        livePanel.Children.Add(_liveToggle);
        
        // --- Toolbar: navPanel + livePanel (3 columns) ---
        var toolbar = new Grid
        {
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SolidBackgroundFillColorBaseBrush"],
            Padding = new Thickness(6)
        };
        // Columns are auto, star, auto. The star column takes the spare width, which keeps
        // livePanel at the right edge.
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        
        Grid.SetColumn(navPanel, 0);
        Grid.SetColumn(livePanel, 2);
        toolbar.Children.Add(navPanel);
        toolbar.Children.Add(livePanel);
        
        // --- The line view (below the toolbar) ---
        _repeater = new ItemsRepeater();
        // Rows are handed to the repeater as ready-made elements. The repeater may realize only
        // rows near the viewport, which is why ScrollToHunk has a fallback for rows that do not
        // exist yet.
        _scrollViewer = new ScrollViewer
        {
            Content = _repeater,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        
        // Two rows: the toolbar sized to its content, and the scroll viewer taking the rest.
        _rootGrid = new Grid();
        _rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(toolbar, 0);
        Grid.SetRow(_scrollViewer, 1);
        _rootGrid.Children.Add(toolbar);
        _rootGrid.Children.Add(_scrollViewer);
        
        // The first render runs synchronously, before the watcher exists, so the page never opens
        // empty.
        LoadFile();
        SetupFileMonitor();
    }
    
    /// <summary>
    /// Ends in one of four states: a "not found" message, an error message, a diff view or a plain
    /// view. Each path sets the diff buttons to match.
    /// </summary>
    private void LoadFile()
    {
        // Queued watcher callbacks can still run after Dispose, so this guard stops them from
        // rendering.
        if (_disposed) return;
        if (!File.Exists(_filePath))
        {
            ShowPlainText("File not found");
            _showingDiff = false;
            _prevDiffBtn.IsEnabled = false;
            _nextDiffBtn.IsEnabled = false;
            return;
        }
        
        try
        {
            var content = File.ReadAllText(_filePath);
            // A null baseline means DiffEngine holds none for this path. The file is then shown
            // plain.
            var baseline = DiffEngine.Instance.GetBaseline(_filePath);
            
            if (baseline != null && baseline != content)
            {
                // Only re-render if content changed since last diff
                if (_showingDiff && _cachedContent == content)
                    return;
                
                // If the diff reports no changes even though the strings differ, control falls
                // through to the plain view.
                var diff = DiffEngine.ComputeDiffStatic(baseline, content);
                if (diff.HasChanges)
                {
                    DisplayDiff(diff);
                    _showingDiff = true;
                    _prevDiffBtn.IsEnabled = true;
                    _nextDiffBtn.IsEnabled = true;
                    _cachedContent = content;
                    return;
                }
            }
            
            // No changes or no baseline - show plain content
            _showingDiff = false;
            _prevDiffBtn.IsEnabled = false;
            _nextDiffBtn.IsEnabled = false;
            // Plain rendering always rebuilds, because the skip check above applies only while a
            // diff is showing.
            DisplayPlainContent(content);
            _cachedContent = content;
        }
        catch (Exception ex)
        {
            // The exception message is shown in place of content, and the previous rows are
            // replaced.
            ShowPlainText($"Error reading file: {ex.Message}");
            _showingDiff = false;
            _prevDiffBtn.IsEnabled = false;
            _nextDiffBtn.IsEnabled = false;
        }
    }
    
    /// <summary>
    /// Builds one four-column row per diff line, and row i is repeater element i, so hunk starts
    /// are stored as row indices. For line types U, A, R, U, A the starts are [1, 4], because
    /// adjacent added and removed lines form one hunk.
    /// </summary>
    private void DisplayDiff(DiffResult diff)
    {
        _diffHunkStarts.Clear();
        _currentHunkIndex = -1;
        
        var elements = new List<FrameworkElement>();
        bool inHunk = false;
        
        for (int i = 0; i < diff.Lines.Count; i++)
        {
            var line = diff.Lines[i];
            var grid = new Grid();
            // Fixed widths keep the gutters aligned across rows, since each row is its own Grid.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });  // line number left
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });  // line number right
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });  // +/-
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            // Hunk start detection: a non-unchanged line right after an unchanged one
            if (line.Type != DiffLineType.Unchanged)
            {
                // Apply row-level background for added/removed lines
                grid.Background = line.Type == DiffLineType.Added ? AddedBg : RemovedBg;
                // A changed line begins a hunk when it follows an unchanged line or is the first
                // line. A diff that opens with a change therefore records index 0.
                if (!inHunk)
                {
                    _diffHunkStarts.Add(i);
                    inHunk = true;
                }
            }
            else
            {
                // Any unchanged line closes the current hunk, so the next changed line starts a
                // new one.
                inHunk = false;
            }
            
            // Left line number
            var leftNum = new TextBlock
            {
                Text = line.LeftLine > 0 ? line.LeftLine.ToString(CultureInfo.InvariantCulture) : "",
                FontFamily = MonoFont,
                FontSize = 11,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 130)),
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(0, 0, 4, 0)
            };
            // A LeftLine or RightLine of zero or less is shown as an empty cell.
            Grid.SetColumn(leftNum, 0);
            grid.Children.Add(leftNum);
            
            // Right line number
            var rightNum = new TextBlock
            {
                Text = line.RightLine > 0 ? line.RightLine.ToString(CultureInfo.InvariantCulture) : "",
                FontFamily = MonoFont,
                FontSize = 11,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 130)),
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(0, 0, 4, 0)
            };
            Grid.SetColumn(rightNum, 1);
            grid.Children.Add(rightNum);
            
            // +/- indicator
            var indicator = new TextBlock
            {
                Text = line.Type switch
                {
                    DiffLineType.Added => "+",
                    DiffLineType.Removed => "-",
                    _ => " "
                },
                FontFamily = MonoFont,
                FontSize = 11,
                Foreground = line.Type switch
                {
                    DiffLineType.Added => AddedFg,
                    DiffLineType.Removed => RemovedFg,
                    _ => UnchangedFg
                }
            };
            Grid.SetColumn(indicator, 2);
            grid.Children.Add(indicator);
            
            // Content
            var contentBlock = new TextBlock
            {
                Text = line.Content,
                FontFamily = MonoFont,
                FontSize = 11,
                Foreground = line.Type switch
                {
                    DiffLineType.Added => AddedFg,
                    DiffLineType.Removed => RemovedFg,
                    _ => UnchangedFg
                },
                TextWrapping = TextWrapping.NoWrap,
                Padding = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(contentBlock, 3);
            grid.Children.Add(contentBlock);
            
            elements.Add(grid);
        }
        
        // Assigning a new list replaces every row. The hunk index has already been reset to -1
        // above.
        _repeater.ItemsSource = elements;
    }
    
    /// <summary>
    /// Splits on '\n' and trims a trailing '\r', so LF and CRLF files give the same rows. For
    /// "a\r\nb\n" the rows are 1 "a", 2 "b" and 3 "", and the trailing newline adds an empty last
    /// row.
    /// </summary>
    private void DisplayPlainContent(string content)
    {
        // Clearing the hunk starts makes the navigation handlers return early while plain text is
        // showing.
        _diffHunkStarts.Clear();
        _currentHunkIndex = -1;
        
        var lines = content.Split('\n');
        var elements = new List<FrameworkElement>();
        
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            // Line number
            var lineNum = new TextBlock
            {
                Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                FontFamily = MonoFont,
                FontSize = 11,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 130)),
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(0, 0, 4, 0)
            };
            Grid.SetColumn(lineNum, 0);
            grid.Children.Add(lineNum);
            
            // Content - use monospace, no color highlighting
            var contentBlock = new TextBlock
            {
                Text = line,
                FontFamily = MonoFont,
                FontSize = 11,
                Foreground = UnchangedFg,
                TextWrapping = TextWrapping.NoWrap,
                Padding = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(contentBlock, 1);
            grid.Children.Add(contentBlock);
            
            elements.Add(grid);
        }
        
        _repeater.ItemsSource = elements;
    }
    
    /// <summary>
    /// Replaces all rows with a single message and clears the hunk list, so navigation does
    /// nothing.
    /// </summary>
    private void ShowPlainText(string message)
    {
        _diffHunkStarts.Clear();
        _currentHunkIndex = -1;
        var tb = new TextBlock
        {
            Text = message,
            FontFamily = MonoFont,
            FontSize = 12,
            Foreground = UnchangedFg,
            Margin = new Thickness(12)
        };
        _repeater.ItemsSource = new List<FrameworkElement> { tb };
    }
    
    /// <summary>
    /// Stores the text now on disk as the baseline, so the following LoadFile sees baseline equal
    /// to content and shows the plain view. If the read fails, the error is swallowed and LoadFile
    /// then shows either the error or a diff against the old baseline.
    /// </summary>
    private void ReloadBtn_Click(object sender, RoutedEventArgs e)
    {
        if (File.Exists(_filePath))
        {
            // Update baseline to current content BEFORE reload - clears the diff
            try
            {
                var current = File.ReadAllText(_filePath);
                DiffEngine.Instance.UpdateBaseline(_filePath, current);
                _cachedContent = current;
            }
            catch { }
        }
        
        // These resets happen before LoadFile so that a failed path does not leave the diff
        // buttons enabled.
        _showingDiff = false;
        _prevDiffBtn.IsEnabled = false;
        _nextDiffBtn.IsEnabled = false;
        
        LoadFile();
        // The event is raised whether or not the baseline update succeeded.
        ReloadRequested?.Invoke(_filePath);
    }
    
    /// <summary>
    /// From -1 (no hunk visited yet) or from 0 it wraps to the last hunk. With three hunks, the
    /// first press goes to index 2.
    /// </summary>
    private void PrevDiff_Click(object sender, RoutedEventArgs e)
    {
        if (_diffHunkStarts.Count == 0) return;
        
        if (_currentHunkIndex <= 0)
        {
            _currentHunkIndex = _diffHunkStarts.Count - 1; // wrap to last
        }
        else
        {
            _currentHunkIndex--;
        }
        
        ScrollToHunk(_currentHunkIndex);
    }
    
    /// <summary>
    /// From -1 the first press goes to hunk 0, and from the last hunk it wraps back to 0.
    /// </summary>
    private void NextDiff_Click(object sender, RoutedEventArgs e)
    {
        if (_diffHunkStarts.Count == 0) return;
        
        if (_currentHunkIndex >= _diffHunkStarts.Count - 1)
        {
            _currentHunkIndex = 0; // wrap to first
        }
        else
        {
            _currentHunkIndex++;
        }
        
        ScrollToHunk(_currentHunkIndex);
    }
    
    /// <summary>
    /// Scrolls so the hunk's first row sits about a third of the way down the viewport, with the
    /// offset clamped at 0. Indices outside the current hunk list are ignored.
    /// </summary>
    private void ScrollToHunk(int hunkIndex)
    {
        if (hunkIndex < 0 || hunkIndex >= _diffHunkStarts.Count) return;
        
        int lineIndex = _diffHunkStarts[hunkIndex];
        
        // Try to get the element from ItemsRepeater materialized children
        var lineElement = _repeater.TryGetElement(lineIndex);
        // The row is realized, so its exact position relative to the repeater can be measured. For
        // pt.Y = 900 and a 600-pixel viewport the target offset is 700.
        if (lineElement != null)
        {
            var pt = lineElement.TransformToVisual(_repeater).TransformPoint(new Windows.Foundation.Point(0, 0));
            double viewportHeight = _scrollViewer.ViewportHeight;
            double targetOffset = Math.Max(0, pt.Y - viewportHeight / 3);
            _scrollViewer.ChangeView(null, targetOffset, null, disableAnimation: false);
        }
        else
        {
            // Element not materialized yet - estimate position from a materialized row's height
            // and wait for layout to materialize the target row before scrolling.
            double avgRowHeight = 18;
            // Takes the height of the first realized row with a positive height, and falls back to
            // 18 if there is none. This estimate assumes all rows have the same height.
            if (_repeater.ItemsSourceView != null && _repeater.ItemsSourceView.Count > 0)
            {
                for (int i = 0; i < _repeater.ItemsSourceView.Count; i++)
                {
                    if (_repeater.TryGetElement(i) is FrameworkElement fe && fe.ActualHeight > 0)
                    {
                        avgRowHeight = fe.ActualHeight;
                        break;
                    }
                }
            }
            // For example, row 200 with 16-pixel rows gives an estimate of 3200. With a 600-pixel
            // viewport the target becomes 3000.
            double estimatedY = lineIndex * avgRowHeight;
            double viewportH = _scrollViewer.ViewportHeight;
            double targetY = Math.Max(0, estimatedY - viewportH / 3);
            
            // This jump has no animation, so the next layout pass realizes rows around the target
            // before the queued correction runs.
            _scrollViewer.ChangeView(null, targetY, null, disableAnimation: true);
            
            // After one layout pass, elements are materialized - do precise scroll
            // Queued to the UI thread so it runs after layout has realized rows near the estimated
            // offset; then the exact position is measured and the scroll corrected. If the row is
            // still unrealized, the estimate stands.
            _dispatcherQueue.TryEnqueue(() =>
            {
                // lineIndex is captured by the lambda. If ItemsSource is replaced before this
                // runs, the index refers to the new rows.
                var el = _repeater.TryGetElement(lineIndex);
                if (el != null)
                {
                    var pt = el.TransformToVisual(_repeater).TransformPoint(new Windows.Foundation.Point(0, 0));
                    double vh = _scrollViewer.ViewportHeight;
                    double target = Math.Max(0, pt.Y - vh / 3);
                    _scrollViewer.ChangeView(null, target, null, disableAnimation: false);
                }
            });
        }
    }
    
    /// <summary>
    /// Watches the file's folder, filtered to its name, for size and last-write changes only, so
    /// renames and deletions raise no Changed event here. Any exception, or a path with no folder,
    /// leaves _fileMonitor null and the view updates only on Reload.
    /// </summary>
    private void SetupFileMonitor()
    {
        try
        {
            var folder = Path.GetDirectoryName(_filePath);
            var fileName = Path.GetFileName(_filePath);
            if (folder == null) return;
            
            _fileMonitor = new FileSystemWatcher(folder, fileName)
            {
                NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            // Handlers run on a thread-pool thread and must not touch UI elements directly.
            _fileMonitor.Changed += OnFileMonitorChanged;
        }
        catch { }
    }
    
    /// <summary>
    /// Checks _disposed before posting and again inside the posted work, because Dispose can run in
    /// between. The Live toggle is read on the UI thread, where it belongs.
    /// </summary>
    private void OnFileMonitorChanged(object sender, FileSystemEventArgs e)
    {
        if (_disposed) return;
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (!_disposed && _liveToggle.IsOn)
                LoadFile();
        });
    }
    
    /// <summary>
    /// A second call does nothing. Raising is switched off before unsubscribing and disposing, so
    /// no new notifications start during teardown, but callbacks already queued still reach the
    /// _disposed check. Subscribers to ReloadRequested and the element tree are left in place.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_fileMonitor != null)
        {
            _fileMonitor.EnableRaisingEvents = false;
            _fileMonitor.Changed -= OnFileMonitorChanged;
            _fileMonitor.Dispose();
            _fileMonitor = null;
        }
    }
}
