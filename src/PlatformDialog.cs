/*
 * Shows a modal, code-built WPF replacement for MessageBox.Show that takes the same button and
 * image enums and returns a MessageBoxResult. Show finds an owner window with FindOwner and lays
 * out a header, an icon badge with the message, and a footer of buttons from GetButtonOptions,
 * then blocks in ShowDialog. Button clicks and the Escape handler write one shared local result
 * and close the window, and Show returns that value. Colors come from static brushes, and button
 * styles come from application resources when they exist.
 */
using System.Linq;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfCornerRadius = System.Windows.CornerRadius;
using WpfGridLength = System.Windows.GridLength;
using WpfGridUnitType = System.Windows.GridUnitType;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfThickness = System.Windows.Thickness;
using WpfWindowStyle = System.Windows.WindowStyle;

namespace Jalnetia.Network.LegendPlatform;

/// <summary>
/// A focused WPF dialog. System message boxes are native Windows surfaces and
/// cannot reliably obtain the application theme on every Windows version.
/// </summary>
public static class PlatformDialog
{
    /// <summary>
    /// These brushes are parsed once from hex strings when the class is first used, so an
    /// unparsable string would make the type initializer throw and every later call to Show fail.
    /// </summary>
    private static readonly WpfBrush PageBrush = CreateBrush("#131411");
    private static readonly WpfBrush HeaderBrush = CreateBrush("#10110F");
    private static readonly WpfBrush LineBrush = CreateBrush("#665331");
    private static readonly WpfBrush TextBrush = CreateBrush("#F3EFE5");
    private static readonly WpfBrush MutedBrush = CreateBrush("#B5A889");
    private static readonly WpfBrush AccentBrush = CreateBrush("#D2AD58");

    /// <summary>
    /// Must run on a thread that can create WPF windows (STA), and it blocks until the dialog
    /// closes. Only a button click or Escape sets the result, so closing the window any other way
    /// returns None.
    /// </summary>
    public static WpfMessageBoxResult Show(
        string message,
        string caption,
        WpfMessageBoxButton button = WpfMessageBoxButton.OK,
        WpfMessageBoxImage image = WpfMessageBoxImage.None)
    {
        // The owner is looked up before the dialog is built. When one is found, the dialog centers
        // on it and stays above it; otherwise it centers on the screen.
        var owner = FindOwner();
        // WPF allows AllowsTransparency only with WindowStyle None. The transparent background
        // lets the card's rounded corners show instead of a rectangular window. Width is fixed at
        // 460, while height follows the content and never goes below 180.
        var dialog = new System.Windows.Window
        {
            Title = caption,
            Width = 460,
            MinHeight = 180,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = owner is null
                ? System.Windows.WindowStartupLocation.CenterScreen
                : System.Windows.WindowStartupLocation.CenterOwner,
            Owner = owner,
            WindowStyle = WpfWindowStyle.None,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true
        };

        // The card is the visible frame and carries the border and rounded corners. ClipToBounds
        // limits child drawing to its rectangle.
        var card = new System.Windows.Controls.Border
        {
            Background = PageBrush,
            BorderBrush = LineBrush,
            BorderThickness = new WpfThickness(1),
            CornerRadius = new WpfCornerRadius(4),
            ClipToBounds = true
        };

        // Header and footer rows take their natural height. The star row gives the body all
        // remaining height, which matters when MinHeight 180 exceeds the content.
        var grid = new System.Windows.Controls.Grid();
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new WpfGridLength(1, WpfGridUnitType.Star) });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

        // A null or whitespace caption falls back to a fixed default title in the header, while
        // the window Title keeps the raw caption.
        var header = new System.Windows.Controls.Border
        {
            Background = HeaderBrush,
            BorderBrush = CreateBrush("#34332D"),
            BorderThickness = new WpfThickness(0, 0, 0, 1),
            Padding = new WpfThickness(18, 12, 18, 11),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = string.IsNullOrWhiteSpace(caption) ? "示例工作室 · 传奇平台" : caption,
                Foreground = TextBrush,
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold
            }
        };
        System.Windows.Controls.Grid.SetRow(header, 0);
        grid.Children.Add(header);

        // The body has a 38-pixel column for the badge and a star column for the wrapping message
        // text.
        var bodyGrid = new System.Windows.Controls.Grid { Margin = new WpfThickness(20, 22, 20, 22) };
        bodyGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new WpfGridLength(38) });
        bodyGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new WpfGridLength(1, WpfGridUnitType.Star) });

        // A corner radius of 16 on a 31×31 box exceeds half its side, so the border draws as a
        // circle around the glyph.
        var badge = new System.Windows.Controls.Border
        {
            Width = 31,
            Height = 31,
            CornerRadius = new WpfCornerRadius(16),
            BorderBrush = AccentBrush,
            BorderThickness = new WpfThickness(1),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = GetImageGlyph(image),
                Foreground = AccentBrush,
                FontSize = 17,
                FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            }
        };
        bodyGrid.Children.Add(badge);

        // A null message shows as empty text. Long messages wrap inside the star column and grow
        // the window through SizeToContent.
        var messageText = new System.Windows.Controls.TextBlock
        {
            Text = message ?? string.Empty,
            Foreground = TextBrush,
            FontSize = 14,
            LineHeight = 23,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new WpfThickness(10, 2, 0, 0)
        };
        System.Windows.Controls.Grid.SetColumn(messageText, 1);
        bodyGrid.Children.Add(messageText);

        System.Windows.Controls.Grid.SetRow(bodyGrid, 1);
        grid.Children.Add(bodyGrid);

        var footer = new System.Windows.Controls.Border
        {
            Background = HeaderBrush,
            BorderBrush = CreateBrush("#34332D"),
            BorderThickness = new WpfThickness(0, 1, 0, 0),
            Padding = new WpfThickness(18, 12, 18, 12)
        };
        var buttonPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // The click and Escape handlers below share this local. ShowDialog returns only after one
        // of them closes the window, so the return statement reads the last value they wrote.
        var result = WpfMessageBoxResult.None;

        // Buttons are added in the order GetButtonOptions gives them, into a right-aligned panel,
        // so the primary option sits leftmost, e.g. Yes, No, Cancel for YesNoCancel.
        foreach (var option in GetButtonOptions(button))
        {
            // Styles are looked up by key in application resources. With no current application, a
            // missing key or a non-Style resource, Style is null and the default button look
            // applies. IsDefault lets Enter activate the primary button.
            var buttonControl = new System.Windows.Controls.Button
            {
                Content = option.Label,
                MinWidth = 78,
                Height = 34,
                Margin = new WpfThickness(8, 0, 0, 0),
                Style = System.Windows.Application.Current?.TryFindResource(option.IsPrimary ? "AccentButton" : "SecondaryButton") as System.Windows.Style,
                IsDefault = option.IsPrimary
            };
            // Each closure captures its own option, because C# foreach variables are fresh on
            // every iteration.
            buttonControl.Click += (_, _) =>
            {
                result = option.Result;
                dialog.Close();
            };
            buttonPanel.Children.Add(buttonControl);
        }

        footer.Child = buttonPanel;
        System.Windows.Controls.Grid.SetRow(footer, 2);
        grid.Children.Add(footer);

        card.Child = grid;
        dialog.Content = card;

        // PreviewKeyDown tunnels down from the window, so Escape is caught before a focused button
        // sees it. Marking it handled stops further processing.
        dialog.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Escape)
            {
                // Escape yields OK for an OK-only dialog and Cancel for every other button set,
                // including YesNo, which shows no Cancel button.
                result = GetEscapeResult(button);
                dialog.Close();
                args.Handled = true;
            }
        };

        dialog.ShowDialog();
        return result;
    }

    /// <summary>
    /// Prefers the first visible, active window of the application and falls back to the main
    /// window only if it is visible. It returns null when there is no application or no visible
    /// candidate, which makes Show center on the screen.
    /// </summary>
    private static System.Windows.Window? FindOwner()
    {
        var application = System.Windows.Application.Current;
        if (application is null)
        {
            return null;
        }

        var active = application.Windows.OfType<System.Windows.Window>().FirstOrDefault(window => window.IsVisible && window.IsActive);
        if (active is null)
        {
            if (application.MainWindow?.IsVisible != true)
            {
                return null;
            }

            active = application.MainWindow;
        }

        return active;
    }

    /// <summary>
    /// MessageBoxImage aliases share values (Hand and Stop equal Error, Exclamation equals Warning,
    /// Asterisk equals Information), so they get the same glyphs. Warning and Error both show "!",
    /// and None or any other value shows a middle dot.
    /// </summary>
    private static string GetImageGlyph(WpfMessageBoxImage image)
    {
        return image switch
        {
            WpfMessageBoxImage.Question => "?",
            WpfMessageBoxImage.Warning => "!",
            WpfMessageBoxImage.Error => "!",
            WpfMessageBoxImage.Information => "i",
            _ => "·"
        };
    }

    /// <summary>
    /// The first entry of each set is the primary one. OK and any unlisted value fall to a single
    /// OK button.
    /// </summary>
    private static IEnumerable<ButtonOption> GetButtonOptions(WpfMessageBoxButton button)
    {
        return button switch
        {
            WpfMessageBoxButton.OKCancel => new[]
            {
                new ButtonOption("确定", WpfMessageBoxResult.OK, IsPrimary: true),
                new ButtonOption("取消", WpfMessageBoxResult.Cancel, IsPrimary: false)
            },
            WpfMessageBoxButton.YesNo => new[]
            {
                new ButtonOption("是", WpfMessageBoxResult.Yes, IsPrimary: true),
                new ButtonOption("否", WpfMessageBoxResult.No, IsPrimary: false)
            },
            WpfMessageBoxButton.YesNoCancel => new[]
            {
                new ButtonOption("是", WpfMessageBoxResult.Yes, IsPrimary: true),
                new ButtonOption("否", WpfMessageBoxResult.No, IsPrimary: false),
                new ButtonOption("取消", WpfMessageBoxResult.Cancel, IsPrimary: false)
            },
            _ => new[] { new ButtonOption("确定", WpfMessageBoxResult.OK, IsPrimary: true) }
        };
    }

    private static WpfMessageBoxResult GetEscapeResult(WpfMessageBoxButton button)
    {
        return button switch
        {
            WpfMessageBoxButton.OK => WpfMessageBoxResult.OK,
            _ => WpfMessageBoxResult.Cancel
        };
    }

    /// <summary>
    /// Parses a "#RRGGBB" string through ColorConverter; invalid input throws instead of returning
    /// a fallback.
    /// </summary>
    private static WpfBrush CreateBrush(string color)
    {
        return new WpfSolidColorBrush((WpfColor)WpfColorConverter.ConvertFromString(color));
    }

    /// <summary>
    /// Label is the button text, Result is what Show returns when the button is clicked, and
    /// IsPrimary picks the accent style and the Enter-key default.
    /// </summary>
    private readonly record struct ButtonOption(string Label, WpfMessageBoxResult Result, bool IsPrimary);
}
