using System.Windows;

namespace Lorvotra;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>Brings the window forward when a second copy asks for it.</summary>
    public void RestoreWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; }
        Activate();
    }
}
