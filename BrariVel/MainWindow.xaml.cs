using System.ComponentModel;
using System.Windows;

namespace BrariVel;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>Closing hides the window to the tray; the tray's Quit ends the app.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }
}
