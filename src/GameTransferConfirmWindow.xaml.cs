/*
 * A confirmation dialog that shows the caller's game display name and masked game account under
 * fixed labels. Confirm makes ShowDialog return true and Cancel makes it return false, and
 * pressing the left mouse button on the header drags the window.
 */
using System.Windows;
using System.Windows.Input;

namespace Jalnetia.Network.LegendPlatform;

public partial class GameTransferConfirmWindow : Window
{
    public GameTransferConfirmWindow(string gameDisplayName, string gameAccountMasked)
    {
        InitializeComponent();
        GameNameText.Text = $"游戏版本：{gameDisplayName}";
        GameAccountText.Text = $"游戏账号：{gameAccountMasked}";
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
