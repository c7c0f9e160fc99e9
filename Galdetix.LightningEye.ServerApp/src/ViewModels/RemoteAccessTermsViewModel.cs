/*
 * Drives the dialog that shows the remote access service terms and returns the user's decision
 * through the dialog service. Only the switch-on command closes it with true, and that command
 * stays disabled until the acceptance flag is set; cancelling closes it with false. Acceptance is
 * reset at each initialisation and is logged together with the current terms version.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ServerApp.Helpers;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ServerApp.ViewModels;

public partial class RemoteAccessTermsViewModel : BaseDialogViewModel
{
    private readonly IDialogService _dialogService;

    private readonly ILogger<RemoteAccessTermsViewModel> _logger;
    /// <summary>
    /// Loaded once when the view model is constructed, not on each initialisation.
    /// </summary>
    public string TermsText { get; } = RemoteAccessTerms.LoadText();

    public RemoteAccessTermsViewModel(IDialogService dialogService, ILogger<RemoteAccessTermsViewModel> logger)
    {
        _dialogService = dialogService;
        _logger = logger;
    }

    public string IntroText =>
        "Remote Access lets users you authorise connect to this Lightning Eye Server from outside your site. "
        + "Their connections, including sign-in details and lightning data, pass through the network of Galdetix's service provider, Cloudflare.";

    public string AcceptText => $"I have read and accept the Remote Access Service Terms (version {RemoteAccessTerms.CurrentVersion}) and have read the privacy notice. "
                              + "If I am accepting them for an organisation, I am authorised to do so.";

    public override Task InitializeAsync(object? param)
    {
        // Cleared before the base initialisation so that each showing starts with the switch-on
        // command disabled, even if this instance held an earlier acceptance.
        IsAccepted = false;
        return base.InitializeAsync(param);
    }

    /// <summary>
    /// Each change raises can-execute-changed on the switch-on command, so the button follows the
    /// acceptance checkbox.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SwitchOnCommand))]
    private bool _isAccepted;

    [RelayCommand(CanExecute = nameof(IsAccepted))]
    private async Task SwitchOn()
    {
        _logger.LogInformation("Remote Access Service Terms version {Version} accepted by Windows user {User} on {Machine}",
            RemoteAccessTerms.CurrentVersion, Environment.UserName, Environment.MachineName);

        // The caller counts only a boxed true as acceptance.
        await _dialogService.CloseDialogWithResult(true);
    }

    [RelayCommand]
    private async Task Cancel()
    {
        await _dialogService.CloseDialogWithResult(false);
    }
}
