/*
 * Dialog that shows announcement text styled from AppSettings. The user can drag it by its header
 * and close it, and SuppressForToday reports whether the suppress checkbox was ticked so it can be
 * read after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Jalnetia.Network.LegendPlatform;

public partial class AnnouncementWindow : Window
{
    public bool SuppressForToday => SuppressTodayCheckBox.IsChecked == true;

    public AnnouncementWindow(string content, AppSettings settings)
    {
        InitializeComponent();
        // Blank content is replaced by a fixed notice; other text is trimmed.
        AnnouncementText.Text = string.IsNullOrWhiteSpace(content) ? "暂时没有新的官方公告。" : content.Trim();

        AnnouncementText.FontSize = (double)settings.AnnouncementFontSize;
        AnnouncementText.LineHeight = (double)settings.AnnouncementLineHeight;
        // Each color setting falls back to a fixed hex color if it cannot be parsed.
        AnnouncementText.Foreground = ParseBrush(settings.AnnouncementTextColor, "#F3EFE5");
        AnnouncementText.FontWeight = settings.AnnouncementBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        AnnouncementText.TextDecorations = settings.AnnouncementUnderline ? System.Windows.TextDecorations.Underline : null;
        ContentBackground.Background = ParseBrush(settings.AnnouncementBackgroundColor, "#151612");
    }

    /// <summary>
    /// Parses a color string into a brush, returning the fallback's brush when the value is
    /// malformed or unsupported. The fallback itself is expected to parse.
    /// </summary>
    private static Brush ParseBrush(string value, string fallback)
    {
        try
        {
            if (new BrushConverter().ConvertFromString(value) is Brush brush)
                return brush;
        }
        catch (FormatException) { }
        catch (NotSupportedException) { }

        return (Brush)new BrushConverter().ConvertFromString(fallback)!;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog and always reports true.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
