/*
 * Builds the report dialog shown after sensor settings are saved. InitializeAsync splits the given
 * commands by result into a success list and a failure list, sets a flag for each list that has
 * entries, and picks a subtitle. Close then shuts the dialog through the injected dialog service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using System.Collections.ObjectModel;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class SettingsResultViewModel(IDialogService dialogService) : BaseDialogViewModel
{
    private readonly IDialogService _dialogService = dialogService;

    [ObservableProperty]
    private bool hasFailures;

    [ObservableProperty]
    private bool hasSuccess;

    public string Title => "Settings save report";

    [ObservableProperty]
    private string subTitle = string.Empty;

    [ObservableProperty]
    private ObservableCollection<SensorCommand> executedCommands = [];

    [ObservableProperty]
    private ObservableCollection<SensorCommand> failedCommands = [];

    public override Task InitializeAsync(object param)
    {
        // Any other parameter leaves the lists, flags and subtitle as they were, and only the base
        // initialization runs.
        if (param is Params p)
        {
            // A command whose Result is neither Success nor Failed goes into neither list;
            // Success, Failed and one other give one entry each side.
            var savedCommands = p.Commands.Where(c => c.Result == SensorCommandResult.Success).ToList();
            var failedCommands = p.Commands.Where(c => c.Result == SensorCommandResult.Failed).ToList();

            // The collections are cleared and refilled in place rather than replaced, so bound
            // views keep the same instances.
            ExecutedCommands.Clear();

            foreach (var savedCommand in savedCommands)
            {
                ExecutedCommands.Add(savedCommand);
            }

            FailedCommands.Clear();

            foreach (var unSavedCommand in failedCommands)
            {
                FailedCommands.Add(unSavedCommand);
            }

            HasSuccess = savedCommands.Count > 0;
            HasFailures = failedCommands.Count > 0;
            // A single failure selects the warning text, even when other commands succeeded.
            SubTitle = HasFailures ?
                "Some inputs were not saved properly. Review the list and try again." :
                "All settings were saved successfully.";
        }

        return base.InitializeAsync(param);
    }

    [RelayCommand]
    private async Task Close()
    {
        // The dialog result is true whether or not any command failed.
        await _dialogService.CloseDialogWithResult(true);
    }

    public record Params(SensorCommand[] Commands);
}
