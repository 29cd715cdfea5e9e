/*
 * Tests of the schedule rules. Call looks up a private static method of ScheduleWorker by name and
 * invokes it, and the small wrappers cast its result. Triggers reads TriggerType and TriggerTime
 * from each returned item by property name. All times are placed relative to a fixed Monday, so
 * the weekday rules give the same answers on every run.
 */
using System.Reflection;
using ESP32_Controller.Models;
using ESP32_Controller.Services;

namespace ESP32_Controller.Tests;

/// <summary>
/// The ScheduleWorker's rules, called at chosen times through its own private methods.
/// </summary>
public class ScheduleRulesTests
{
    private static readonly DateTime Monday = new(2026, 12, 14);

    /// <summary>
    /// If a name does not match a private static method, GetMethod returns null and the ! turns
    /// that into a NullReferenceException at Invoke.
    /// </summary>
    private static object? Call(string method, params object[] args) =>
        typeof(ScheduleWorker).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static bool Active(OutputSchedule s, DateTime now) => (bool)Call("IsCurrentlyActive", s, now)!;

    private static bool Occurs(OutputSchedule s, DateTime date) => (bool)Call("OccursOnDate", s, date)!;

    /// <summary>
    /// TriggerType comes back as text through ToString, giving "Start" or "Stop".
    /// </summary>
    private static List<(string Type, DateTime Time)> Triggers(OutputSchedule s, DateTime now) =>
        ((System.Collections.IEnumerable)Call("GetUpcomingTriggers", s, now)!).Cast<object>()
            .Select(t => (t.GetType().GetProperty("TriggerType")!.GetValue(t)!.ToString()!,
                          (DateTime)t.GetType().GetProperty("TriggerTime")!.GetValue(t)!))
            .ToList();

    private static OutputSchedule Window(string start, string end, string recurrence = "Daily") => new()
    {
        ScheduleId = 1, OutputId = 1, ScheduleMode = "Window", RecurrenceType = recurrence, StartTime = start, EndTime = end
    };

    [Fact]
    public void WindowIsActiveFromStartToEndIncludingAcrossMidnight()
    {
        var day = Window("08:00", "10:00");
        // For 08:00 to 10:00, the window is active at 09:00, inactive at 10:00 because the end is
        // exclusive, and inactive at 07:54.
        Assert.True(Active(day, Monday.AddHours(9)));
        Assert.False(Active(day, Monday.AddHours(10)));
        Assert.False(Active(day, Monday.AddHours(7.9)));

        var night = Window("22:00", "02:00");
        // 22:00 to 02:00 crosses midnight: the window is active at 23:00 and at 01:00, and
        // inactive at 02:00.
        Assert.True(Active(night, Monday.AddHours(23)));
        Assert.True(Active(night, Monday.AddHours(1)));
        Assert.False(Active(night, Monday.AddHours(2)));
        // From 01:00, the next Stop is at 02:00 on the same day, not a day later.
        Assert.Contains(("Stop", Monday.AddHours(2)), Triggers(night, Monday.AddHours(1)));

        var oneNight = Window("22:00", "02:00", "OneTime");
        // The one-time date is the Sunday before. Monday 01:00 is the tail of Sunday's night and
        // so is active, while Monday 23:00 has no run of its own.
        oneNight.OneTimeDate = Monday.AddDays(-1);
        Assert.True(Active(oneNight, Monday.AddHours(1)));
        Assert.False(Active(oneNight, Monday.AddHours(23)));
    }

    [Fact]
    public void IntervalWakeUpsAndOnOffFollowTheSameCycle()
    {
        var interval = new OutputSchedule
        {
            ScheduleId = 1, OutputId = 1, ScheduleMode = "Interval", RecurrenceType = "Daily",
            AnchorStartTime = "08:00", IntervalMinutes = 10, RunDurationMinutes = 7
        };

        // The three starting points fall inside the day's cycles, before the 08:00 anchor, and six
        // minutes before midnight; each one must yield triggers.
        foreach (var now in new[] { Monday.AddHours(9), Monday.AddHours(7.5), Monday.AddHours(23.9) })
        {
            var triggers = Triggers(interval, now);
            Assert.NotEmpty(triggers);
            foreach (var (type, time) in triggers)
            {
                // A Start must be followed by activity and preceded by inactivity, and a Stop the
                // reverse, one second either side, so trigger times and IsCurrentlyActive agree.
                Assert.Equal(type == "Start", Active(interval, time.AddSeconds(1)));
                Assert.Equal(type == "Start", !Active(interval, time.AddSeconds(-1)));
            }
        }

        // The output is active three minutes into the first run, off at 08:08 after the
        // seven-minute run, and on again at 08:17.
        Assert.True(Active(interval, Monday.AddHours(8).AddMinutes(3)));
        Assert.False(Active(interval, Monday.AddHours(8).AddMinutes(8)));
        Assert.True(Active(interval, Monday.AddHours(8).AddMinutes(17)));
        // At 07:59:24 the next day, the triggers include that day's 08:00 start, so the anchor
        // time is a start on each day.
        Assert.Contains(("Start", Monday.AddDays(1).AddHours(8)), Triggers(interval, Monday.AddDays(1).AddHours(7.99)));
    }

    [Fact]
    public void RecurrenceDatesFollowWeekdaysMonthsAndYears()
    {
        var weekdays = Window("08:00", "09:00", "SelectedWeekdays");
        // DaysOfWeek is a comma list of short day names: Monday and Wednesday match, Tuesday does
        // not.
        weekdays.DaysOfWeek = "Mon,Wed";
        Assert.True(Occurs(weekdays, Monday));
        Assert.False(Occurs(weekdays, Monday.AddDays(1)));
        Assert.True(Occurs(weekdays, Monday.AddDays(2)));

        var weekly = Window("08:00", "09:00", "Weekly");
        // Weekly reads the same list: Friday, four days after Monday, matches and Monday does not.
        weekly.DaysOfWeek = "Fri";
        Assert.True(Occurs(weekly, Monday.AddDays(4)));
        Assert.False(Occurs(weekly, Monday));

        var monthly = Window("08:00", "09:00", "Monthly");
        // DayOfMonth 31 matches the 31st but not the 30th of a 30-day month, so a short month is
        // not moved to its last day.
        monthly.DayOfMonth = 31;
        Assert.True(Occurs(monthly, new DateTime(2026, 12, 31)));
        Assert.False(Occurs(monthly, new DateTime(2026, 11, 30)));

        var yearly = Window("08:00", "09:00", "Yearly");
        (yearly.MonthOfYear, yearly.DayOfMonth) = (2, 29);
        Assert.True(Occurs(yearly, new DateTime(2028, 2, 29)));
        Assert.False(Occurs(yearly, new DateTime(2027, 3, 1)));
    }

    [Fact]
    public void FinishedAndEndedSchedulesAreDisabledAndTheirOutputsGoOff()
    {
        var oneTime = Window("08:00", "09:00", "OneTime");
        oneTime.OneTimeDate = Monday;
        // A one-time run is not disabled at its end, 09:00, but is disabled six seconds later, so
        // disabling waits a few seconds past the end.
        Assert.False((bool)Call("ShouldAutoDisableSchedule", oneTime, Monday.AddHours(9))!);
        Assert.True((bool)Call("ShouldAutoDisableSchedule", oneTime, Monday.AddHours(9).AddSeconds(6))!);

        var ended = Window("08:00", "12:00");
        ended.ScheduleEndsAt = Monday.AddHours(10);
        // A ScheduleEndsAt of 10:00 disables the schedule at exactly 10:00.
        Assert.True((bool)Call("ShouldAutoDisableSchedule", ended, Monday.AddHours(10))!);

        // other shares output 1 with ended but is a separate schedule; unrelated switches output
        // 2.
        var other = Window("09:00", "11:00");
        other.ScheduleId = 2;
        var unrelated = Window("14:00", "15:00");
        unrelated.OutputId = 2;
        // Output 3 has no schedule at all.
        var outputs = new List<RoleOutput> { new() { OutputId = 1 }, new() { OutputId = 2 }, new() { OutputId = 3 } };

        Dictionary<int, bool> Desired(DateTime now, params OutputSchedule[] schedules) =>
            (Dictionary<int, bool>)Call("ComputeDesiredOutputStates", outputs, schedules.ToList(), now)!;

        // At 10:00 ended is over and unrelated has not started, so outputs 1 and 2 are off. Output
        // 3 is left out of the result because no schedule names it.
        Assert.Equal(new Dictionary<int, bool> { [1] = false, [2] = false }, Desired(Monday.AddHours(10), ended, unrelated));
        // At 10:00 other is still running, so output 1 is on despite ended. Output 2 is absent
        // because only the schedules passed in count.
        Assert.Equal(new Dictionary<int, bool> { [1] = true }, Desired(Monday.AddHours(10), ended, other));
        // At 09:30 both schedules of output 1 are active, and it is simply on.
        Assert.Equal(new Dictionary<int, bool> { [1] = true }, Desired(Monday.AddHours(9.5), ended, other));
    }
}
