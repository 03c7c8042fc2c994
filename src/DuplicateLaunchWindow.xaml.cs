/*
 * A dialog with a single OK button that sets a true dialog result, which closes it when it was
 * shown with ShowDialog; pressing the left mouse button on its header drags the window with
 * DragMove.
 */
using System.Windows;
using System.Windows.Input;

namespace Jalnetia.Network.LegendPlatform;

public partial class DuplicateLaunchWindow : Window
{
    public DuplicateLaunchWindow()
    {
        InitializeComponent();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
