using Microsoft.UI.Xaml;

namespace JalveTor.WinUI;

/// <summary>
/// Application entry; opens the main window on launch.
/// </summary>
public partial class App : Application
{
    public App() => InitializeComponent();

    /// <summary>
    /// The engine self-tests run while this window is constructed, before Activate shows it.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var window = new Views.MainWindow();
        window.Activate();
    }
}
