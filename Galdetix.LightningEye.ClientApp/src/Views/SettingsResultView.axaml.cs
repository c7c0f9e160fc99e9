/*
 * Avalonia user control whose constructor only initializes its components.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views {
    public partial class SettingsResultView : UserControl
    {
        public SettingsResultView()
        {
            InitializeComponent(true);
        }
    }
}
