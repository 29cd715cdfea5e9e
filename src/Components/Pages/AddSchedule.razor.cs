/*
 * Code-behind for a Blazor page that builds one new OutputSchedule for an existing output and
 * stores it. On initialization it leaves for the roles list if the output id is unknown; otherwise
 * it presets the schedule to an enabled daily window. Form controls write into nullable input
 * fields through the change handlers. SaveSchedule checks those inputs against the chosen mode and
 * recurrence type, copies them into the schedule, and clears the fields that do not apply. It then
 * saves through the database context, signals the schedule wakeup and returns to the output's
 * management page.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace ESP32_Controller.Components.Pages;

public partial class AddSchedule
{
    /// <summary>
    /// The entity under construction; the form binds to it directly for the name, mode, recurrence,
    /// interval, duration, day and month, and it is added to the context as it stands on save.
    /// </summary>
    private OutputSchedule Schedule = new();

    /// <summary>
    /// Validation or save error shown to the user; cleared at the start of each save attempt.
    /// </summary>
    private string Message = string.Empty;

    /// <summary>
    /// Set only just before the database write and reset in finally, so a failed validation never
    /// leaves it true.
    /// </summary>
    private bool IsSaving;

    /// <summary>
    /// Held apart from Schedule and copied in only when the chosen recurrence needs them.
    /// </summary>
    private DateTime? OneTimeDateInput;
    private DateTime? ScheduleEndsAtInput;

    /// <summary>
    /// Kept as TimeOnly while editing and stored on the schedule as "HH:mm" text, so 7:05 becomes
    /// "07:05".
    /// </summary>
    private TimeOnly? StartTimeInput;
    private TimeOnly? EndTimeInput;
    private TimeOnly? AnchorStartTimeInput;

    /// <summary>
    /// Checkbox state for SelectedWeekdays, joined in Monday-to-Sunday order; Mon, Wed and Fri give
    /// "Mon,Wed,Fri".
    /// </summary>
    private bool Mon;
    private bool Tue;
    private bool Wed;
    private bool Thu;
    private bool Fri;
    private bool Sat;
    private bool Sun;

    /// <summary>
    /// Single day for Weekly recurrence, stored unchanged in DaysOfWeek.
    /// </summary>
    private string WeeklyDay = string.Empty;

    [Parameter]
    public int OutputId { get; set; }

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AppDbContext Db { get; set; } = default!;

    [Inject]
    private IScheduleWakeup ScheduleWakeup { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Stops a URL with an unknown output id from producing a schedule that points at no
        // output.
        var outputExists = await Db.RoleOutputs.AnyAsync(o => o.OutputId == OutputId);

        if (!outputExists)
        {
            Nav.NavigateTo("/all-roles");
            return;
        }

        Schedule.OutputId = OutputId;
        Schedule.ScheduleMode = "Window";
        Schedule.RecurrenceType = "Daily";
        Schedule.IsEnabled = true;
        ScheduleEndsAtInput = Schedule.ScheduleEndsAt;
    }

    private void ToggleEnabled()
    {
        Schedule.IsEnabled = !Schedule.IsEnabled;
    }

    private void OnStartTimeInputChanged(TimeOnly? value)
    {
        StartTimeInput = value;
    }

    private void OnEndTimeInputChanged(TimeOnly? value)
    {
        EndTimeInput = value;
    }

    private void OnAnchorStartTimeInputChanged(TimeOnly? value)
    {
        AnchorStartTimeInput = value;
    }

    private void OnOneTimeDateInputChanged(DateTime? value)
    {
        OneTimeDateInput = value;
    }

    private void OnScheduleEndsAtInputChanged(DateTime? value)
    {
        ScheduleEndsAtInput = value;
    }

    private async Task SaveSchedule()
    {
        // A second click can arrive before the disabled button has rendered.
        if (IsSaving)
            return;

        Message = string.Empty;

        if (string.IsNullOrWhiteSpace(Schedule.Name))
        {
            Message = "Schedule name is required.";
            return;
        }

        // Copied before the mode checks so the future-time check and the interval check below both
        // see it.
        Schedule.ScheduleEndsAt = ScheduleEndsAtInput;

        if (Schedule.ScheduleMode == "Window")
        {
            if (StartTimeInput is null || EndTimeInput is null)
            {
                Message = "Start time and end time are required for window schedules.";
                return;
            }

            // Window mode clears the interval fields, so a schedule does not carry values left
            // over from the other mode.
            Schedule.StartTime = StartTimeInput.Value.ToString("HH:mm");
            Schedule.EndTime = EndTimeInput.Value.ToString("HH:mm");
            Schedule.AnchorStartTime = null;
            Schedule.IntervalMinutes = null;
            Schedule.RunDurationMinutes = null;
        }

        if (Schedule.ScheduleMode == "Interval")
        {
            if (AnchorStartTimeInput is null)
            {
                Message = "Anchor start time is required for interval schedules.";
                return;
            }

            // Interval and duration are bound straight to Schedule, so they are checked on the
            // entity rather than through input fields.
            if (Schedule.IntervalMinutes is null || Schedule.IntervalMinutes <= 0)
            {
                Message = "Interval minutes must be greater than 0.";
                return;
            }

            if (Schedule.RunDurationMinutes is null || Schedule.RunDurationMinutes <= 0)
            {
                Message = "Run duration must be greater than 0.";
                return;
            }

            Schedule.AnchorStartTime = AnchorStartTimeInput.Value.ToString("HH:mm");
            Schedule.StartTime = null;
            Schedule.EndTime = null;
        }

        if (Schedule.ScheduleEndsAt is not null)
        {
            // Compared with local time; an end equal to the current moment is rejected as well.
            if (Schedule.ScheduleEndsAt.Value <= DateTime.Now)
            {
                Message = "End schedule time must be in the future.";
                return;
            }
        }

        // Each branch clears the fields of the other recurrence types before it validates, so
        // values from an earlier selection in the form are not saved.
        if (Schedule.RecurrenceType == "OneTime")
        {
            Schedule.DaysOfWeek = null;
            Schedule.DayOfMonth = null;
            Schedule.MonthOfYear = null;

            if (OneTimeDateInput is null)
            {
                Message = "A date is required for one-time schedules.";
                return;
            }

            Schedule.OneTimeDate = OneTimeDateInput.Value.Date;
        }
        else if (Schedule.RecurrenceType == "SelectedWeekdays")
        {
            Schedule.OneTimeDate = null;
            Schedule.DayOfMonth = null;
            Schedule.MonthOfYear = null;

            var selectedDays = new List<string>();

            if (Mon) selectedDays.Add("Mon");
            if (Tue) selectedDays.Add("Tue");
            if (Wed) selectedDays.Add("Wed");
            if (Thu) selectedDays.Add("Thu");
            if (Fri) selectedDays.Add("Fri");
            if (Sat) selectedDays.Add("Sat");
            if (Sun) selectedDays.Add("Sun");

            if (selectedDays.Count == 0)
            {
                Message = "Select at least one weekday.";
                return;
            }

            Schedule.DaysOfWeek = string.Join(",", selectedDays);
        }
        else if (Schedule.RecurrenceType == "Weekly")
        {
            Schedule.OneTimeDate = null;
            Schedule.DayOfMonth = null;
            Schedule.MonthOfYear = null;

            if (string.IsNullOrWhiteSpace(WeeklyDay))
            {
                Message = "Select a day for weekly schedules.";
                return;
            }

            Schedule.DaysOfWeek = WeeklyDay;
        }
        else if (Schedule.RecurrenceType == "Monthly")
        {
            Schedule.OneTimeDate = null;
            Schedule.DaysOfWeek = null;
            Schedule.MonthOfYear = null;

            if (Schedule.DayOfMonth is null || Schedule.DayOfMonth < 1 || Schedule.DayOfMonth > 31)
            {
                Message = "Day of month must be between 1 and 31.";
                return;
            }
        }
        else if (Schedule.RecurrenceType == "Yearly")
        {
            Schedule.OneTimeDate = null;
            Schedule.DaysOfWeek = null;

            // Yearly keeps both DayOfMonth and MonthOfYear and checks each against its range.
            if (Schedule.MonthOfYear is null || Schedule.MonthOfYear < 1 || Schedule.MonthOfYear > 12)
            {
                Message = "Month must be between 1 and 12.";
                return;
            }

            if (Schedule.DayOfMonth is null || Schedule.DayOfMonth < 1 || Schedule.DayOfMonth > 31)
            {
                Message = "Day of month must be between 1 and 31.";
                return;
            }
        }
        else
        {
            // Any other recurrence type, including the default "Daily", stores no date fields.
            Schedule.OneTimeDate = null;
            Schedule.DaysOfWeek = null;
            Schedule.DayOfMonth = null;
            Schedule.MonthOfYear = null;
        }

        // The end must fall after the first interval run. A one-time schedule uses its date plus
        // the anchor time; other types use today plus the anchor time. With an anchor of 08:00
        // today, an end of 07:30 today is rejected. The anchor is non-null here because Interval
        // mode returned earlier when it was missing.
        if (Schedule.ScheduleMode == "Interval" && Schedule.ScheduleEndsAt is not null)
        {
            DateTime intervalStart;

            if (Schedule.RecurrenceType == "OneTime" && Schedule.OneTimeDate is not null)
            {
                intervalStart = Schedule.OneTimeDate.Value.Date.Add(AnchorStartTimeInput!.Value.ToTimeSpan());
            }
            else
            {
                intervalStart = DateTime.Today.Add(AnchorStartTimeInput!.Value.ToTimeSpan());
            }

            if (Schedule.ScheduleEndsAt.Value <= intervalStart)
            {
                Message = "End schedule time must be after the first interval start.";
                return;
            }
        }

        IsSaving = true;

        Db.OutputSchedules.Add(Schedule);
        try
        {
            await Db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // On failure the user stays on the page and sees the exception text, and the wakeup
            // and navigation are skipped.
            Message = "Error: " + ex.Message;
            return;
        }
        finally
        {
            IsSaving = false;
        }
        // Signalled only after SaveChangesAsync has completed, so the new row is already stored.
        ScheduleWakeup.Signal();

        Nav.NavigateTo($"/manage-output/{OutputId}");
    }

    private void GoBack()
    {
        // Leaves without saving, so the schedule being edited is never added to the context.
        Nav.NavigateTo($"/manage-output/{OutputId}");
    }
}
