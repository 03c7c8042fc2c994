/*
 * Code-behind for a modal dialog that asks whether closing should exit the app or minimize it to
 * the tray. Either choice sets SelectedPreference and closes the dialog with DialogResult true.
 * Cancel closes it with false and leaves SelectedPreference at Ask.
 */
using System.Windows;
using System.Windows.Input;

namespace Jalnetia.Network.LegendPlatform;

public partial class CloseChoiceWindow : Window
{
    public ClosePreference SelectedPreference { get; private set; } = ClosePreference.Ask;
    public bool RememberChoice => RememberChoiceBox.IsChecked == true;

    public CloseChoiceWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Lets the header drag the window. DragMove is called only while the left button is held.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        SelectedPreference = ClosePreference.Exit;
        DialogResult = true;
    }

    private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
    {
        SelectedPreference = ClosePreference.MinimizeToTray;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
