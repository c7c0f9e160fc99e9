/*
 * Avalonia user control code-behind that only builds its markup-defined layout.
 */
using Avalonia.Controls;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class ChangePasswordView: UserControl {
    public ChangePasswordView() {
        // Loads the paired markup; without it the control shows nothing.
        InitializeComponent();
    }
}
