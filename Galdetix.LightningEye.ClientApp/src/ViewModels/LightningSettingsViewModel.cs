/*
 * Backs the lightning settings page by loading the sensor's lightning settings into observable
 * properties, letting the view edit them, and writing them back on save. A snapshot of the loaded
 * values is kept as a baseline, and every property change is compared against it to set
 * HasChanges. Radius changes also re-run range validation, and together these two drive CanSave.
 * Initialization loads the values with change tracking suppressed, then subscribes to config
 * updates and registers with the unsaved-changes guard. Relay tests, save and cancel are exposed
 * as commands, and a relay test is not sent while that relay's trigger differs from the saved
 * baseline.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Galdetix.LightningEye.ClientApp.Assets;
using Galdetix.LightningEye.ClientApp.Helpers;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.Shared.Models.Sensor;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;
using UXDivers.Navigation.Avalonia.Helpers;

namespace Galdetix.LightningEye.ClientApp.ViewModels
{
    public partial class LightningSettingsViewModel : BaseSettingsViewModel, IActivatable, IInitializable, ILightningSettingsSource
    {
        private readonly IAppNavigationService _navigationService;
        private readonly IUnsavedChangesGuardService _guardService;
        private readonly IMqttClientService _mqttClientService;
        /// <summary>
        /// Baseline that CheckForChanges compares the edited values against; it is replaced on each
        /// load and after a confirmed save. It is null only before the first load, and the relay
        /// test commands assume it is set.
        /// </summary>
        private LightningSettingsData? _originalSettings;
        /// <summary>
        /// True while OnInitialized loads values, so the property setters that loading triggers
        /// don't run change tracking.
        /// </summary>
        private bool _isInitializing;

        public LightningSettingsViewModel(IAppNavigationService navigationService, ISensorSettingsService sensorSettingsService,
            IDialogService dialogService, IUnsavedChangesGuardService guardService, IMqttClientService mqttClientService) : base(sensorSettingsService,
            dialogService)
        {
            _navigationService = navigationService;
            _guardService = guardService;
            _mqttClientService = mqttClientService;

            // Each display property and DistanceRanges is computed from the raw radii, so each is
            // re-announced whenever a radius it reads changes; DistanceRanges depends on all four.
            WatchProperties(() => OnPropertyChanged(nameof(Range1RadiusDisplay)), nameof(Range1Radius));
            WatchProperties(() => OnPropertyChanged(nameof(Range2RadiusDisplay)), nameof(Range2Radius));
            WatchProperties(() => OnPropertyChanged(nameof(Range3RadiusDisplay)), nameof(Range3Radius));
            WatchProperties(() => OnPropertyChanged(nameof(Range4RadiusDisplay)), nameof(Range4Radius));
            WatchProperties(() => OnPropertyChanged(nameof(DistanceRanges)), nameof(Range1Radius), nameof(Range2Radius), nameof(Range3Radius), nameof(Range4Radius));
        }

        /// <summary>
        /// Shows a dash instead of an id when no sensor id is current.
        /// </summary>
        public string SensorDisplayName => $"Sensor {_mqttClientService.CurrentSensorId ?? ("—")}";

        /// <summary>
        /// Raw radii in the stored unit, which the *Display properties convert for the view. Valid
        /// settings keep them strictly increasing from Range1 to Range4 and within the service's
        /// limits.
        /// </summary>
        [ObservableProperty] private int _range1Radius;
        [ObservableProperty] private int _range2Radius;
        [ObservableProperty] private int _range3Radius;
        [ObservableProperty] private int _range4Radius;
        [ObservableProperty] private AlertLevel _range1ActiveLevel;
        [ObservableProperty] private AlertLevel _range2ActiveLevel;
        [ObservableProperty] private AlertLevel _range3ActiveLevel;
        [ObservableProperty] private AlertLevel _range4ActiveLevel;
        /// <summary>
        /// Two separate hover sources, which HoveredRangeIndex merges.
        /// </summary>
        [ObservableProperty] private int? _focusedRangeIndex;
        [ObservableProperty] private int? _pointeredRangeIndex;

        /// <summary>
        /// Option fields hold the selected entry from the matching option list; CheckForChanges and
        /// TestRelay read its Value and count a null selection as 0.
        /// </summary>
        [ObservableProperty] private OptionItem<int> _chargedPrecipitation;
        [ObservableProperty] private OptionItem<int> _strongElectricField;
        [ObservableProperty] private int _electricFieldThresholdLevel;

        [ObservableProperty] private OptionItem<int> _severeStorm;
        [ObservableProperty] private OptionItem<int> _severeStormLightningRate;
        [ObservableProperty] private OptionItem<double> _severeStormRange;

        [ObservableProperty] private OptionItem<int> _alertPersistence;
        [ObservableProperty] private OptionItem<int> _alertTriggersRequired;
        [ObservableProperty] private OptionItem<int> _warningPersistence;
        [ObservableProperty] private OptionItem<int> _warningTriggersRequired;
        [ObservableProperty] private OptionItem<int> _cautionPersistence;
        [ObservableProperty] private OptionItem<int> _cautionTriggersRequired;

        [ObservableProperty] private bool _inhibitRelays;
        [ObservableProperty] private OptionItem<int> _relayStartTime;
        [ObservableProperty] private OptionItem<int> _relayEndTime;

        [ObservableProperty] private OptionItem<int> _relay1TriggerCondition;
        [ObservableProperty] private OptionItem<int> _relay2TriggerCondition;
        [ObservableProperty] private OptionItem<int> _relay3TriggerCondition;

        /// <summary>
        /// An empty string means the radius is valid; ValidateRangeErrors rewrites all four
        /// together and HasRangeErrors reads them.
        /// </summary>
        [ObservableProperty] private string _range1RadiusError = string.Empty;
        [ObservableProperty] private string _range2RadiusError = string.Empty;
        [ObservableProperty] private string _range3RadiusError = string.Empty;
        [ObservableProperty] private string _range4RadiusError = string.Empty;

        public void OnInitialized(INavigationParameters parameters)
        {
            // Suppresses CheckForChanges while GetSettings assigns the properties one by one;
            // without this, each assignment would be compared against a half-built baseline.
            _isInitializing = true;

            if (!_sensorSettingsService.IsSensorAvailable)
                ShowSensorUnavailableWarningAsync();

            GetSettings();

            // Subscribed after the first load, so ConfigUpdated only handles later updates.
            _sensorSettingsService.ConfigUpdated += ConfigUpdated;

            _guardService.Register(this);

            _isInitializing = false;
            // A freshly loaded page counts as unchanged, whatever tracking ran before this point.
            HasChanges = false;
        }

        private async Task ShowSensorUnavailableWarningAsync()
        {
            _ = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(new ConfirmationViewModel.Params(Assets.Resources.Dialog_SensorUnavailable_Title,
                Assets.Resources.Dialog_SensorUnavailable_Message, ConfirmationDialogType.Error, true));
        }

        private void ConfigUpdated(object? sender, EventArgs e)
        {
            // Skips reloading while the user has unsaved edits, so an incoming config change never
            // overwrites them; only an update that arrives while HasChanges is false reloads the
            // page.
            if (HasChanges) return;

            GetSettings();
        }

        private void GetSettings()
        {
            var data = _sensorSettingsService.GetLightningSettings();
            // Provisional baseline, so CheckForChanges has something to compare against while the
            // properties below are assigned outside initialization.
            _originalSettings = data;

            Range1Radius = data.Range1Radius;
            Range1ActiveLevel = data.Range1ActiveLevel;
            Range2Radius = data.Range2Radius;
            Range2ActiveLevel = data.Range2ActiveLevel;
            Range3Radius = data.Range3Radius;
            Range3ActiveLevel = data.Range3ActiveLevel;
            Range4Radius = data.Range4Radius;
            Range4ActiveLevel = data.Range4ActiveLevel;

            // A stored value that is not in an option list falls back to the list's first entry,
            // so every list must be non-empty; a value matching no entry is shown as entry 0.
            ChargedPrecipitation = FeatureWarningLevels.FirstOrDefault(x => x.Value == data.ChargedPrecipitation) ?? FeatureWarningLevels[0];
            StrongElectricField = FeatureWarningLevels.FirstOrDefault(x => x.Value == data.StrongElectricField) ?? FeatureWarningLevels[0];
            ElectricFieldThresholdLevel = data.ElectricFieldThresholdLevel;

            SevereStorm = FeatureWarningLevels.FirstOrDefault(x => x.Value == data.SevereStorm) ?? FeatureWarningLevels[0];
            SevereStormLightningRate = LightningRateOptions.FirstOrDefault(x => x.Value == data.SevereStormLightningRate) ?? LightningRateOptions[0];
            // Doubles are matched within 0.01 rather than by exact equality, the same tolerance
            // CheckForChanges uses.
            SevereStormRange = SevereStormRangeOptions.FirstOrDefault(x => Math.Abs(x.Value - data.SevereStormRange) < 0.01) ?? SevereStormRangeOptions[0];

            AlertPersistence = PersistenceOptions.FirstOrDefault(x => x.Value == data.AlertPersistence) ?? PersistenceOptions[0];
            AlertTriggersRequired = TriggerOptions.FirstOrDefault(x => x.Value == data.AlertTriggersRequired) ?? TriggerOptions[0];
            WarningPersistence = PersistenceOptions.FirstOrDefault(x => x.Value == data.WarningPersistence) ?? PersistenceOptions[0];
            WarningTriggersRequired = TriggerOptions.FirstOrDefault(x => x.Value == data.WarningTriggersRequired) ?? TriggerOptions[0];
            CautionPersistence = PersistenceOptions.FirstOrDefault(x => x.Value == data.CautionPersistence) ?? PersistenceOptions[0];
            CautionTriggersRequired = TriggerOptions.FirstOrDefault(x => x.Value == data.CautionTriggersRequired) ?? TriggerOptions[0];

            InhibitRelays = data.InhibitRelays;
            RelayStartTime = RelayTimeOptions.FirstOrDefault(x => x.Value == data.RelayStartTime) ?? RelayTimeOptions[0];
            RelayEndTime = RelayTimeOptions.FirstOrDefault(x => x.Value == data.RelayEndTime) ?? RelayTimeOptions[0];

            Relay1TriggerCondition = RelayTriggerOptions.FirstOrDefault(x => x.Value == data.Relay1TriggerCondition) ?? RelayTriggerOptions[0];
            Relay2TriggerCondition = RelayTriggerOptions.FirstOrDefault(x => x.Value == data.Relay2TriggerCondition) ?? RelayTriggerOptions[0];
            Relay3TriggerCondition = RelayTriggerOptions.FirstOrDefault(x => x.Value == data.Relay3TriggerCondition) ?? RelayTriggerOptions[0];

            // Re-snapshots from the view model so the baseline holds what is displayed, fallbacks
            // included; comparing against the raw data would report each fallback as an edit.
            _originalSettings = LightningSettingsData.FromViewModel(this);
            // Besides setting the error strings, this raises HasRangeErrors through the override.
            // Outside initialization, that re-runs CheckForChanges against the new baseline.
            ValidateRangeErrors();
        }

        /// <summary>
        /// Focus takes precedence, and the pointer index is used only when nothing is focused.
        /// </summary>
        public int? HoveredRangeIndex => FocusedRangeIndex ?? PointeredRangeIndex;

        /// <summary>
        /// Builds a new array on each read; the override re-raises this whenever any active level
        /// changes.
        /// </summary>
        public IReadOnlyList<AlertLevel> RangeLevels => new[]
        {
            Range1ActiveLevel,
            Range2ActiveLevel,
            Range3ActiveLevel,
            Range4ActiveLevel
        };

        public bool HasRangeErrors =>
            !string.IsNullOrEmpty(Range1RadiusError) ||
            !string.IsNullOrEmpty(Range2RadiusError) ||
            !string.IsNullOrEmpty(Range3RadiusError) ||
            !string.IsNullOrEmpty(Range4RadiusError);

        /// <summary>
        /// Re-announced when HasChanges changes and after each validation pass.
        /// </summary>
        public bool CanSave => HasChanges && !HasRangeErrors;

        /// <summary>
        /// The setter converts from display units back to raw units and rounds to a whole number.
        /// Math.Round's default sends midpoints to the even neighbour, so a converted 12.5 becomes
        /// 12.
        /// </summary>
        public double Range1RadiusDisplay { get => UnitsHelper.ToDisplay(Range1Radius); set => Range1Radius = (int)Math.Round(UnitsHelper.FromDisplay(value)); }
        public double Range2RadiusDisplay { get => UnitsHelper.ToDisplay(Range2Radius); set => Range2Radius = (int)Math.Round(UnitsHelper.FromDisplay(value)); }
        public double Range3RadiusDisplay { get => UnitsHelper.ToDisplay(Range3Radius); set => Range3Radius = (int)Math.Round(UnitsHelper.FromDisplay(value)); }
        public double Range4RadiusDisplay { get => UnitsHelper.ToDisplay(Range4Radius); set => Range4Radius = (int)Math.Round(UnitsHelper.FromDisplay(value)); }

        /// <summary>
        /// Consecutive bands, each starting at the previous radius and ending at its own, with the
        /// first starting at 0. For radii 5, 10, 20 and 40 the bands are 0–5, 5–10, 10–20 and
        /// 20–40.
        /// </summary>
        public IEnumerable<DistanceRange> DistanceRanges =>
        [
            new DistanceRange(0, Range1Radius, 1),
            new DistanceRange(Range1Radius, Range2Radius, 2),
            new DistanceRange(Range2Radius, Range3Radius, 3),
            new DistanceRange(Range3Radius, Range4Radius, 4)
        ];

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // HasChanges is excluded so that setting it inside CheckForChanges doesn't start
            // another check. Every other change, including derived and error properties,
            // recomputes HasChanges.
            if (!_isInitializing && e.PropertyName != nameof(HasChanges))
                CheckForChanges();
            
            // Validation runs even during initialization, so the error strings reflect every
            // radius assignment.
            if (e.PropertyName is nameof(Range1Radius) or nameof(Range2Radius) or nameof(Range3Radius) or nameof(Range4Radius))
                ValidateRangeErrors();
            
            // The notifications raised below come back through this override, which also re-runs
            // CheckForChanges for them.
            if (e.PropertyName is nameof(Range1ActiveLevel) or nameof(Range2ActiveLevel) or nameof(Range3ActiveLevel) or nameof(Range4ActiveLevel))
                OnPropertyChanged(nameof(RangeLevels));

            if (e.PropertyName is nameof(FocusedRangeIndex) or nameof(PointeredRangeIndex))
                OnPropertyChanged(nameof(HoveredRangeIndex));

            if (e.PropertyName == nameof(HasChanges))
                OnPropertyChanged(nameof(CanSave));
        }

        /// <summary>
        /// Reports at most one error per range: the first rule it breaks, in the order checked.
        /// Only Range1 is checked against the minimum and only Range4 against the maximum, and a
        /// value equal to either limit passes. For example, radii 10, 20, 15 and 30 within the
        /// limits give no error for range 1, "2 lower than 3" for range 2 because 20 ≥ 15, and no
        /// error for ranges 3 and 4.
        /// </summary>
        private void ValidateRangeErrors()
        {
            string error1 = string.Empty, error2 = string.Empty, error3 = string.Empty, error4 = string.Empty;

            // Check against limits from service
            var minRange = _sensorSettingsService.GetMinimumRange();
            var maxRange = _sensorSettingsService.GetMaximumRange();

            if (Range1Radius < minRange)
                error1 = string.Format(Resources.Validation_Range1MustBeGreaterThanMinFormat, 1, minRange);
            else if (Range1Radius >= Range2Radius)
                error1 = string.Format(Resources.Validation_RangeMustBeLowerThanRangeFormat, 1, 2);
            else if (Range1Radius >= Range3Radius)
                error1 = string.Format(Resources.Validation_RangeMustBeLowerThanRangeFormat, 1, 3);
            else if (Range1Radius >= Range4Radius)
                error1 = string.Format(Resources.Validation_RangeMustBeLowerThanRangeFormat, 1, 4);

            if (Range2Radius >= Range3Radius)
                error2 = string.Format(Resources.Validation_RangeMustBeLowerThanRangeFormat, 2, 3);
            else if (Range2Radius >= Range4Radius)
                error2 = string.Format(Resources.Validation_RangeMustBeLowerThanRangeFormat, 2, 4);

            if (Range3Radius >= Range4Radius)
                error3 = string.Format(Resources.Validation_RangeMustBeLowerThanRangeFormat, 3, 4);

            if (Range4Radius > maxRange)
                error4 = string.Format(Resources.Validation_Range4MustBeLessThanMaxFormat, maxRange);

            Range1RadiusError = error1;
            Range2RadiusError = error2;
            Range3RadiusError = error3;
            Range4RadiusError = error4;

            // Raised explicitly because these are computed from the error strings and would not
            // otherwise notify the view.
            OnPropertyChanged(nameof(HasRangeErrors));
            OnPropertyChanged(nameof(CanSave));
        }

        private void CheckForChanges()
        {
            // Without a baseline, nothing counts as changed.
            if (_originalSettings == null)
            {
                HasChanges = false;
                return;
            }

            // Selections compare by Value with a null selection counted as 0, and the severe storm
            // range uses the 0.01 tolerance; any single differing field marks the page as changed.
            HasChanges = Range1Radius != _originalSettings.Range1Radius ||
                         Range1ActiveLevel != _originalSettings.Range1ActiveLevel ||
                         Range2Radius != _originalSettings.Range2Radius ||
                         Range2ActiveLevel != _originalSettings.Range2ActiveLevel ||
                         Range3Radius != _originalSettings.Range3Radius ||
                         Range3ActiveLevel != _originalSettings.Range3ActiveLevel ||
                         Range4Radius != _originalSettings.Range4Radius ||
                         Range4ActiveLevel != _originalSettings.Range4ActiveLevel ||
                         (ChargedPrecipitation?.Value ?? 0) != _originalSettings.ChargedPrecipitation ||
                         (StrongElectricField?.Value ?? 0) != _originalSettings.StrongElectricField ||
                         ElectricFieldThresholdLevel != _originalSettings.ElectricFieldThresholdLevel ||
                         (SevereStorm?.Value ?? 0) != _originalSettings.SevereStorm ||
                         (SevereStormLightningRate?.Value ?? 0) != _originalSettings.SevereStormLightningRate ||
                         Math.Abs((SevereStormRange?.Value ?? 0.0) - _originalSettings.SevereStormRange) > 0.01 ||
                         (AlertPersistence?.Value ?? 0) != _originalSettings.AlertPersistence ||
                         (AlertTriggersRequired?.Value ?? 0) != _originalSettings.AlertTriggersRequired ||
                         (WarningPersistence?.Value ?? 0) != _originalSettings.WarningPersistence ||
                         (WarningTriggersRequired?.Value ?? 0) != _originalSettings.WarningTriggersRequired ||
                         (CautionPersistence?.Value ?? 0) != _originalSettings.CautionPersistence ||
                         (CautionTriggersRequired?.Value ?? 0) != _originalSettings.CautionTriggersRequired ||
                         InhibitRelays != _originalSettings.InhibitRelays ||
                         (RelayStartTime?.Value ?? 0) != _originalSettings.RelayStartTime ||
                         (RelayEndTime?.Value ?? 0) != _originalSettings.RelayEndTime ||
                         (Relay1TriggerCondition?.Value ?? 0) != _originalSettings.Relay1TriggerCondition ||
                         (Relay2TriggerCondition?.Value ?? 0) != _originalSettings.Relay2TriggerCondition ||
                         (Relay3TriggerCondition?.Value ?? 0) != _originalSettings.Relay3TriggerCondition;
        }

        /// <summary>
        /// Every defined AlertLevel value.
        /// </summary>
        public IEnumerable<AlertLevel> AlertLevels => Enum.GetValues(typeof(AlertLevel)).Cast<AlertLevel>();

        /// <summary>
        /// GetSettings maps stored values onto entries of these lists.
        /// </summary>
        public List<OptionItem<int>> FeatureWarningLevels => OptionsHelper.FeatureWarningLevels;
        public List<OptionItem<int>> LightningRateOptions => OptionsHelper.LightningRateOptions;
        public List<OptionItem<double>> SevereStormRangeOptions => OptionsHelper.SevereStormRangeOptions;
        public List<OptionItem<int>> PersistenceOptions => OptionsHelper.PersistenceOptions;
        public List<OptionItem<int>> TriggerOptions => OptionsHelper.TriggerOptions;
        public List<OptionItem<int>> RelayTimeOptions => OptionsHelper.RelayTimeOptions;
        public List<OptionItem<int>> RelayTriggerOptions => OptionsHelper.RelayTriggerOptions;

        /// <summary>
        /// Each relay command passes the relay's current selection and its saved trigger, and a
        /// test is only sent when the two agree. The null-forgiving access requires GetSettings to
        /// have run first.
        /// </summary>
        [RelayCommand]
        private Task TestRelay1()
            => TestRelay(1, Relay1TriggerCondition?.Value ?? 0, _originalSettings!.Relay1TriggerCondition);

        [RelayCommand]
        private Task TestRelay2()
            => TestRelay(2, Relay2TriggerCondition?.Value ?? 0, _originalSettings!.Relay2TriggerCondition);

        [RelayCommand]
        private Task TestRelay3()
            => TestRelay(3, Relay3TriggerCondition?.Value ?? 0, _originalSettings!.Relay3TriggerCondition);

        private async Task TestRelay(int relay, int oldValue, int newValue)
        {
            // The selection differs from the saved trigger, so only the warning is shown and no
            // test command is sent.
            if (oldValue != newValue)
            {
                await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(new ConfirmationViewModel.Params(Resources.Dialog_TestRelay_UnsavedChanges_Title,
                    Resources.Dialog_TestRelay_UnsavedChanges_SubTitle, ConfirmationDialogType.Warning, true));

                return;
            }

            // ExecuteOperationAsync reports the outcome as a bool, and the toast appears only when
            // it returns true.
            var result = await ExecuteOperationAsync(async () => { await _sensorSettingsService.TestRelayAsync(relay); });

            if (result)
                _dialogService.ShowToast(ToastType.Success, Resources.RelaySettings_TestCommandSent);
        }

        [RelayCommand]
        private async Task Save()
        {
            // Refuses to save while any range has a validation error.
            if (HasRangeErrors) return;

            // Taken once and used both for the save request and as the new baseline.
            var newSettings = LightningSettingsData.FromViewModel(this);
            var saveResult = await ExecuteSaveOperationAsync(async () => { await _sensorSettingsService.SaveLightningSettingsAsync(newSettings); },
                showCommandsResultDialog: true);

            // Only these two outcomes move the baseline; any other result keeps the old baseline,
            // so the edits still count as unsaved.
            if (saveResult == ConfigChangeState.ImmediateSuccess || saveResult == ConfigChangeState.Confirmed)
            {
                _originalSettings = newSettings;
                // Recomputes HasChanges against the new baseline, so edits made during the save
                // still show as changes.
                CheckForChanges();
            }
        }

        [RelayCommand]
        private async Task Cancel()
        {
            // Without unsaved edits, the page is left without asking.
            if (HasChanges)
            {
                var result = await _dialogService.ShowDialogWithResult<ConfirmationViewModel>(new ConfirmationViewModel.Params(Resources.Dialog_UnsavedChanges_Title,
                    Resources.Dialog_UnsavedChanges_SubTitle, ConfirmationDialogType.Warning));

                // The is-not-true check treats both false and null dialog results as declining to
                // discard.
                if (result is not true) return;

                // The user has confirmed discarding, so the guard's registration is cleared before
                // leaving the page.
                ServiceLocator.Services.GetRequiredService<IUnsavedChangesGuardService>().Clear();
            }

            // Returns to the map view in the main region once the page has no edits or the user
            // has agreed to discard them.
            await _navigationService.NavigateAbsoluteAsync<MapViewModel>("MainRegion");
        }
    }
}
