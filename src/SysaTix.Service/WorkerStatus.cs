namespace SysaTix.Service;

/// <summary>
/// Operational state of a background worker.
/// </summary>
public enum WorkerStatus
{
    Stopped,
    Running,
    Restarting
}
