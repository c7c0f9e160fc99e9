/*
 * Code-behind for an Avalonia user control whose layout is defined in its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Galdetix.LightningEye.ClientApp.Views
{
    public partial class ExtraModulesSettingsView : UserControl
    {
        public ExtraModulesSettingsView()
        {
            // Builds the control's content from that markup.
            InitializeComponent();
        }
    }
}
