/*
 * Avalonia user control whose constructor builds its layout from paired markup.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class SystemLevelsView : UserControl
{
    public SystemLevelsView()
    {
        // Loads the markup-defined visual tree.
        InitializeComponent();
    }
}
