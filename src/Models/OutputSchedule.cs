/*
 * A schedule that switches one output. Window mode runs from StartTime to EndTime; the end is
 * exclusive, and the window crosses midnight when the end is earlier than the start. Interval mode
 * cycles runs of RunDurationMinutes, paced by IntervalMinutes, starting from AnchorStartTime each
 * day. OneTimeDate, DaysOfWeek (such as "Mon,Wed"), DayOfMonth and MonthOfYear pick the days for
 * each RecurrenceType. Reaching ScheduleEndsAt disables the schedule.
 */
using System.ComponentModel.DataAnnotations;

namespace ESP32_Controller.Models;

public class OutputSchedule
{
    [Key]
    public int ScheduleId { get; set; }
    public int OutputId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// "Window" or "Interval".
    /// </summary>
    public string ScheduleMode { get; set; } = "Window";
    /// <summary>
    /// "OneTime", "Daily", "SelectedWeekdays", "Weekly", "Monthly" or "Yearly".
    /// </summary>
    public string RecurrenceType { get; set; } = "Daily";
    public bool IsEnabled { get; set; } = true;
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public string? AnchorStartTime { get; set; }
    public int? IntervalMinutes { get; set; }
    public int? RunDurationMinutes { get; set; }
    public DateTime? OneTimeDate { get; set; }
    public string? DaysOfWeek { get; set; }
    public int? DayOfMonth { get; set; }
    public int? MonthOfYear { get; set; }
    public DateTime? ScheduleEndsAt { get; set; }
}
