/*
 * Backs a dialog that collects a date range, times of day and a flag for excluding non-flash data,
 * then closes with an ExportDataRequest for the sensor id given at initialization. Calendar edits
 * go into pending fields and reach StartDate and EndDate only when applied, so cancelling the
 * calendar keeps the committed range. Export merges the dates with the time fields into
 * zero-offset timestamps and returns the request as the dialog result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class ExportDataDialogViewModel : BaseDialogViewModel
{
    public record Params(string SensorId);

    private readonly IDialogService _dialogService;
    private readonly IFlashService  _flashService;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DateRangeDisplayText))]
    private DateTimeOffset? _startDate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DateRangeDisplayText))]
    private DateTimeOffset? _endDate;

    [ObservableProperty]
    private bool _isCalendarVisible;

    [ObservableProperty] private DateTime? _pendingStartDate;
    [ObservableProperty] private DateTime? _pendingEndDate;
    [ObservableProperty] private TimeSpan? _fromTime;
    [ObservableProperty] private TimeSpan? _toTime;
    [ObservableProperty] private bool      _excludeNonFlashData;
    /// <summary>
    /// Stays empty if InitializeAsync receives anything other than Params, and Export still sends
    /// it.
    /// </summary>
    private                      string    _sensorId = string.Empty;

    public ExportDataDialogViewModel( IDialogService dialogService
                                    , IFlashService flashService )
    {
        _dialogService = dialogService;
        _flashService  = flashService;

        DateTime today = DateTime.Today;
        // Today's local calendar date at midnight with zero offset; EndDate stays null, so the
        // initial range is this single day.
        StartDate         = new DateTimeOffset(today.Year, today.Month, today.Day, 0, 0, 0, TimeSpan.Zero);
        PendingStartDate  = today;
        PendingEndDate    = null;
        FromTime          = TimeSpan.Zero;
        ToTime            = new TimeSpan(23, 59, 0);
    }

    public override Task InitializeAsync(object param)
    {
        if (param is Params p)
            _sensorId = p.SensorId;

        return base.InitializeAsync(param);
    }

    public string DateRangeDisplayText
    {
        get
        {
            if (!StartDate.HasValue)
                return string.Empty;

            string start = StartDate.Value.ToString("d MMM yyyy");
            // Shows only the start when EndDate is null, which ApplyCalendar also produces for a
            // same-day pick.
            return EndDate.HasValue
                       ? $"{start} - {EndDate.Value.ToString("d MMM yyyy")}"
                       : start;
        }
    }

    [RelayCommand]
    private void OpenCalendar()
    {
        // Copies the committed values into the pending fields, so edits made in the calendar are
        // dropped if it is cancelled.
        PendingStartDate  = StartDate?.DateTime;
        PendingEndDate    = EndDate?.DateTime;
        IsCalendarVisible = true;
    }

    [RelayCommand]
    private void ApplyCalendar()
    {
        // This constructor takes its offset from the DateTime's Kind rather than using zero, but
        // Export reads only the year, month and day.
        StartDate         = PendingStartDate.HasValue ? new DateTimeOffset(PendingStartDate.Value) : null;
        // An end on the same calendar day as the start is stored as null, which collapses the
        // range to one day.
        EndDate           = PendingEndDate.HasValue && PendingEndDate.Value.Date != PendingStartDate?.Date
                                ? new DateTimeOffset(PendingEndDate.Value)
                                : null;
        IsCalendarVisible = false;
    }

    [RelayCommand]
    private void CancelCalendar()
    {
        IsCalendarVisible = false;
    }

    [RelayCommand]
    private async Task Cancel()
    {
        await _dialogService.CloseDialog();
    }

    [RelayCommand]
    private async Task Export()
    {
        // If the start was cleared in the calendar, the dialog stays open and nothing is sent.
        if (StartDate is null)
            return;

        DateTimeOffset startDateTime = BuildDateTimeOffset(StartDate.Value, FromTime ?? TimeSpan.Zero);
        // Without an end date the range covers the start day, from FromTime (default midnight) to
        // ToTime (default 23:59).
        DateTimeOffset endDateTime   = BuildDateTimeOffset(EndDate ?? StartDate.Value, ToTime ?? new TimeSpan(23, 59, 0));

        var request = new ExportDataRequest(_sensorId, startDateTime, endDateTime, ExcludeNonFlashData);
        await _dialogService.CloseDialogWithResult(request);
    }

    private static DateTimeOffset BuildDateTimeOffset(DateTimeOffset date, TimeSpan time)
    {
        // Keeps the input's year, month and day, drops any seconds from the time (10:15:30 becomes
        // 10:15:00) and sets a zero offset whatever the input's offset was.
        return new DateTimeOffset(date.Year, date.Month, date.Day, time.Hours, time.Minutes, 0, TimeSpan.Zero);
    }
}
