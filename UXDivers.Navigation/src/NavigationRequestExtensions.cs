/*
 * Extension checks on a request's FromEntry or ToEntry, letting callers test where a navigation
 * comes from or goes to by view model or target type.
 */
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation;

public static class NavigationRequestExtensions
{
    public static bool IsFromType(this NavigationRequest navigationRequest, Type type) => NavigationJournalEntryMatchesType(navigationRequest.FromEntry, type);
    public static bool IsFromType<T>(this NavigationRequest navigationRequest) => navigationRequest.IsFromType(typeof(T));
    public static bool IsToType(this NavigationRequest navigationRequest, Type type) => NavigationJournalEntryMatchesType(navigationRequest.ToEntry, type);    
    public static bool IsToType<T>(this NavigationRequest navigationRequest) => navigationRequest.IsToType(typeof(T));


    /// <summary>
    /// A view entry matches on its view model type first; otherwise any entry matches on its target
    /// type. Equality is exact, so base types don't match, and a null entry yields false for a
    /// non-null type.
    /// </summary>
    private static bool NavigationJournalEntryMatchesType(INavigationJournalEntry? journalEntry, Type type)
    {
        var viewNavigationInfo = journalEntry?.ResolutionInfo as IViewNavigationResolutionInfo;
        if (viewNavigationInfo != null && viewNavigationInfo.ViewModelType == type) return true;
        
        return journalEntry?.ResolutionInfo.TargetType == type;
        
    }
}
