/*
 * Avalonia user control code-behind; constructing it only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views
{
    public partial class DisplaySettingsView : UserControl
    {
        public DisplaySettingsView()
        {
            InitializeComponent(true);
        }
    }
}
