/*
 * Segment kinds for navigation paths, and the kinds of navigation performed.
 */
namespace UXDivers.Navigation;

public enum NavigationSegmentType
{
    Normal,
    Back,
    Modal
}

public enum NavigationType
{
    Push,
    Back,
    Forward,
    Reset,
    Replace,
    New,
    Pop,
    Return,
    RevertingOnFailure
}
