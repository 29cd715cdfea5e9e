namespace ESP32_Controller.Services;

/// <summary>
/// Lets a schedule change wake the ScheduleWorker before its planned wait ends.
/// </summary>
public interface IScheduleWakeup
{
    Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken);

    void Signal();
}
