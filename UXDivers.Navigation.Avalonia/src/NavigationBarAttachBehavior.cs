/*
 * Lists the two values this enum can take for navigation bar attachment.
 */
namespace UXDivers.Navigation.Avalonia;

public enum NavigationBarAttachBehavior
{
	/// <summary>
	/// As the first member it equals zero, so an unset field of this enum type holds this value.
	/// </summary>
	AttachedToShell,
	AttachedToViewHost
}
