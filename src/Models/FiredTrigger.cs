namespace ESP32_Controller.Models;

/// <summary>
/// One schedule trigger already fired; keyed on (ScheduleId, TriggerTime, TriggerType).
/// </summary>
public class FiredTrigger
{
    public int ScheduleId { get; set; }
    public DateTime TriggerTime { get; set; }
    public int TriggerType { get; set; }
    public DateTime FiredAt { get; set; }
}
