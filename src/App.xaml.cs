using Microsoft.UI.Xaml;

namespace TheHexDiff;

public partial class App : Application
{
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();

        // args.Arguments is one unsplit string, so the paths are read from the process's own
        // command line, whose first entry is the program itself. Two paths are compared at once.
        var commandLine = Environment.GetCommandLineArgs();
        if (commandLine.Length >= 3)
            _window.LoadFiles(commandLine[1], commandLine[2]);
    }
}
