using Microsoft.UI.Xaml;

namespace TheWatchover;

public partial class App : Application
{
    /// <summary>True when the command line holds --autostart: the saved watch resumes at launch.</summary>
    public static bool AutoStart { get; } =
        Environment.GetCommandLineArgs().Contains("--autostart", StringComparer.OrdinalIgnoreCase);

    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
