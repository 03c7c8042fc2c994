/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace Jalnetia.Network.LegendPlatform;

public partial class TreasurePavilionView : UserControl
{
    public TreasurePavilionView()
    {
        InitializeComponent();
    }
}
