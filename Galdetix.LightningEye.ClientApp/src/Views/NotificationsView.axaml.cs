/*
 * Avalonia user control whose layout comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views
{
    public partial class NotificationsView : UserControl
    {
        public NotificationsView()
        {
            // Builds the markup-defined content; without it the control renders empty.
            InitializeComponent();
        }
    }
}
