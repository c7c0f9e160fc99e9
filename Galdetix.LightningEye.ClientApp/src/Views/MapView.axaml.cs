/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class MapView : UserControl
{
    public MapView()
    {
        // Child controls exist only after this call.
        InitializeComponent();
    }
}
