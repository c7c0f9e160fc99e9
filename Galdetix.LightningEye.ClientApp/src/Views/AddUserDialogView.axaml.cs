/*
 * Avalonia user control whose content is declared in its paired XAML.
 */
using Avalonia.Controls;
namespace Galdetix.LightningEye.ClientApp.Views
{
    public partial class AddUserDialogView : UserControl
    {
        public AddUserDialogView()
        {
            // Builds the XAML-declared controls for this instance.
            this.InitializeComponent();
        }
    }
}
