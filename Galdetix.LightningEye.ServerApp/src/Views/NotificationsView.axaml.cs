/*
 * Avalonia user control whose constructor only builds the layout declared in its paired XAML
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Galdetix.LightningEye.ServerApp.ViewModels;
using Galdetix.LightningEye.SharedUI.Transitions;
using UXDivers.Navigation.Avalonia.Controls;

namespace Galdetix.LightningEye.ServerApp.Views
{
    public partial class NotificationsView
        : UserControl
    {
        public NotificationsView()
        {
            // Named controls from the markup exist only after this generated call, so code that
            // uses them must follow it.
            this.InitializeComponent();
        }
    }
}
