using System.IO;
using System.Windows;

namespace Play_Runtime;

public partial class App : Application
{
    /// <summary>
    /// Plays the game that game.json beside the executable describes, else the built-in game.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try {
            var path = Path.Combine(AppContext.BaseDirectory, "game.json");
            var config = File.Exists(path) ? GameConfig.Load(path) : new GameConfig();
            MainWindow = new MainWindow(config);
            MainWindow.Show();
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "Play Runtime startup failed", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
