/*
 * Code-behind for a draggable dialog whose close button sets DialogResult to true, so ShowDialog
 * returns true when the dialog is dismissed that way.
 */
using System.Windows;
using System.Windows.Input;

namespace Jalnetia.Network.LegendPlatform;

public partial class TopUpgradeWindow : Window
{
    public TopUpgradeWindow()
    {
        InitializeComponent();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
