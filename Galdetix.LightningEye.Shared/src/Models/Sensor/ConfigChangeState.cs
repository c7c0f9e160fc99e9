namespace Galdetix.LightningEye.Shared.Models.Sensor;

/// <summary>
/// State of a configuration change operation. The server and the client name the final states
/// differently, so the names of one outcome share one value: Finished, Confirmed and
/// ImmediateSuccess are Completed; FinishedWithWarning and CompletedWithErrors are
/// CompletedWithWarnings (some commands failed); Rejected is Failed. Invalid is only used locally
/// by the client.
/// </summary>
public enum ConfigChangeState
{
    Accepted = 0,
    Queued = 1,
    Started = 2,

    Completed = 3,
    Finished = Completed,
    Confirmed = Completed,
    ImmediateSuccess = Completed,

    CompletedWithWarnings = 4,
    FinishedWithWarning = CompletedWithWarnings,
    CompletedWithErrors = CompletedWithWarnings,

    Failed = 5,
    Rejected = Failed,

    TimedOut = 6,
    Invalid = 7
}

/// <summary>
/// Outcome of one command within an operation; Success and Completed are the same outcome.
/// </summary>
public enum SensorCommandResult
{
    NotStarted = 0,
    InProgress = 1,
    Completed = 2,
    Success = Completed,
    Failed = 3
}
