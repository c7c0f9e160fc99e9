/*
 * Backs an access settings screen. On activation it fetches every user from the user service and
 * splits them into default entries, wrapped and flagged when they match the signed-in username,
 * and custom entries, with a search-filtered copy of the custom list. Admin status, server address
 * and MQTT connection state are read once in the constructor, and the connection state is then
 * kept current by a property-changed handler. The add, edit and delete commands open dialogs or
 * call the service, patch the local collections, then rebuild the filtered list to match.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.ClientApp.Models;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.SharedUI.Enums;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;
using Avalonia.Threading;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

/// <summary>
/// ViewModel for the Access Settings page. Lists default and custom users; admin can add custom users.
/// Implements IActivatableAsync to load users on activation.
/// </summary>
public partial class AccessSettingsViewModel : ViewModelBase, IActivatableAsync
{
    private readonly IAuthenticationService _authService;
    private readonly IUserService _userService;
    private readonly IDialogService _dialogService;
    private readonly IMqttClientService _mqttClientService;

    [ObservableProperty]
    private string _serverAddress = string.Empty;

    /// <summary>Connection state shown as the BTD state.</summary>
    [ObservableProperty]
    private MqttConnectionState _btdState;

    /// <summary>True when the current user has ADMIN role.</summary>
    [ObservableProperty]
    private bool _isAdmin;

    [ObservableProperty]
    private ObservableCollection<DefaultUser> _defaultUsers = new();

    [ObservableProperty]
    private ObservableCollection<AppUser> _customUsers = new();

    /// <summary>
    /// Rebuilt as a new collection on each refresh rather than edited in place, so bindings see the
    /// change through the generated property notification.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AppUser> _filteredCustomUsers = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    public ObservableCollection<AccessScope> AccessScopeOptions { get; }
    public ObservableCollection<string> RoleOptions { get; }

    /// <summary>Display name for the current sensor.</summary>
    public string SensorDisplayName => "Sensor " + (_mqttClientService.CurrentSensorId ?? "—");

    public AccessSettingsViewModel(
        IAuthenticationService authService,
        IUserService userService,
        IDialogService dialogService,
        IApiBaseUrlService apiBaseUrlService,
        IMqttClientService mqttClientService)
    {
        _authService = authService;
        _userService = userService;
        _dialogService = dialogService;
        _mqttClientService = mqttClientService;

        // Offers every defined AccessScope value as a choice.
        AccessScopeOptions = new ObservableCollection<AccessScope>(Enum.GetValues<AccessScope>().Cast<AccessScope>());
        RoleOptions = new ObservableCollection<string> { "ADMIN", "USER" };

        var appUser = _authService.GetAppUser();
        // A null user leaves IsAdmin false, and the value is not re-evaluated after construction.
        IsAdmin = appUser != null && appUser.Roles.Contains("ADMIN");
        ServerAddress = apiBaseUrlService.BaseUrl ?? "—";
        BtdState = _mqttClientService.ConnectionState;

        // Listen for MQTT connection state changes to update BTD state display
        if (_mqttClientService is INotifyPropertyChanged inpc)
        {
            // Subscribes only when the service implements INotifyPropertyChanged; otherwise
            // BtdState keeps the value read above.
            inpc.PropertyChanged += OnMqttConnectionStateChanged;
        }
    }

    private void OnMqttConnectionStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other properties raised by the service are ignored.
        if (e.PropertyName != nameof(IMqttClientService.ConnectionState))
        {
            return;
        }
        // The event may arrive on a non-UI thread, so the bound property is set through the UI
        // dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            BtdState = _mqttClientService.ConnectionState;
        });
    }

    public async Task OnActivateAsync(NavigationRequest navigationRequest, CancellationToken cancellationToken)
    {
        await LoadUsersAsync();
    }

    /// <summary>
    /// Loads users from the server and partitions them into DefaultUsers and CustomUsers. Marks the current user's default user entry as IsCurrent.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        var users = await _userService.GetUsersAsync();
        // A null or empty username means no default entry is marked as current.
        var currentUsername = _authService.GetAppUser()?.Username;

        var defaults = new List<DefaultUser>();
        var custom = new List<AppUser>();
        foreach (var u in users)
        {
            if (u.IsDefault)
            {
                var model = new DefaultUser(u)
                {
                    IsCurrent = !string.IsNullOrEmpty(currentUsername) &&
                        string.Equals(u.Username, currentUsername, StringComparison.OrdinalIgnoreCase)
                };
                defaults.Add(model);
            }
            else
            {
                custom.Add(u);
            }
        }

        // Both lists are replaced wholesale, so a reload discards any earlier local edits.
        DefaultUsers = new ObservableCollection<DefaultUser>(defaults);
        CustomUsers = new ObservableCollection<AppUser>(custom);

        RefreshFilteredCustomUsers();
    }

    private void RefreshFilteredCustomUsers()
    {
        // Blank or whitespace-only text shows all custom users; otherwise usernames are matched by
        // case-insensitive substring, so "ad" keeps "Admin2" and "road" but not "user1".
        var filtered = string.IsNullOrWhiteSpace(SearchText)
            ? CustomUsers
            : CustomUsers.Where(u => u.Username.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        FilteredCustomUsers = new ObservableCollection<AppUser>(filtered);
        // Raised even when the CustomUsers instance is unchanged, so anything bound to it re-reads
        // the list after in-place adds, edits or removals.
        OnPropertyChanged(nameof(CustomUsers));
    }

    partial void OnSearchTextChanged(string value)
    {
        RefreshFilteredCustomUsers();
    }

    [RelayCommand]
    private async Task AddUser()
    {
        var result = await _dialogService.ShowDialogWithResult<AddUserDialogViewModel>();
        // A cancelled dialog or any non-AppUser result leaves the lists untouched.
        if (result is AppUser newUser)
        {
            CustomUsers.Add(newUser);
            RefreshFilteredCustomUsers();
        }
    }

    [RelayCommand]
    private async Task EditUser(AppUser? item)
    {
        if (item == null)
            return;

        // Default users only get the password dialog; custom users reuse the add dialog, seeded
        // with the existing item.
        var result = item.IsDefault
            ? await _dialogService.ShowDialogWithResult<ChangePasswordViewModel>(item)
            : await _dialogService.ShowDialogWithResult<AddUserDialogViewModel>(item);
        if (result is AppUser updated)
        {
            if (item.IsDefault)
            {
                // DefaultUsers holds wrappers, so the entry is found by Id rather than by
                // reference.
                var existing = DefaultUsers.FirstOrDefault(d => d.Id == item.Id);
                if (existing != null)
                {
                    var index = DefaultUsers.IndexOf(existing);
                    // The current-user flag is carried over so the replacement entry keeps its
                    // marker at the same position.
                    var wasCurrent = existing.IsCurrent;
                    DefaultUsers.RemoveAt(index);
                    DefaultUsers.Insert(index, new DefaultUser(updated) { IsCurrent = wasCurrent });
                }
            }
            else
            {
                // If the item is no longer in the list, IndexOf returns -1 and nothing is
                // replaced.
                var index = CustomUsers.IndexOf(item);
                if (index >= 0)
                {
                    CustomUsers.RemoveAt(index);
                    CustomUsers.Insert(index, updated);
                    RefreshFilteredCustomUsers();
                }
            }
        }
    }

    [RelayCommand]
    private async Task DeleteUserAsync(AppUser? item)
    {
        if (item == null)
            return;

        // The local lists change only when the service reports success.
        var success = await _userService.DeleteUserAsync(item.Id);
        if (success)
        {
            CustomUsers.Remove(item);
            RefreshFilteredCustomUsers();
        }
    }
}
