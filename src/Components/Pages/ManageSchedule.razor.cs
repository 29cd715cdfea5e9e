/*
 * Blazor page for editing one stored output schedule by id: it reads the schedule and its parent
 * output and role from the database, lets the user edit timing, recurrence, end time and status,
 * and writes changes back. Loading copies stored string times and the comma-separated day list
 * into separate form fields, and SaveSchedule validates those fields and converts them back before
 * copying every editable column onto a tracked entity. Form inputs write straight into the
 * in-memory schedule or the form fields, so nothing is persisted until Save, toggle or delete
 * runs. A five-second timer pulls the live enabled flag and parent names while no load, save or
 * delete is in progress. Every successful write calls ScheduleWakeup.Signal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace ESP32_Controller.Components.Pages
{
    [Authorize]
    [Route("/manage-schedule/{scheduleId:int}")]
    [ManageSchedule.InteractiveServerRenderModeAttribute]
    public class ManageSchedule : ComponentBase, IDisposable
    {
        /// <summary>
        /// Added as a value-less attribute on every rendered element so that scoped styles match
        /// this page's markup.
        /// </summary>
        private const string CssScope = "b-xaudnwvccb";

        /// <summary>
        /// Value/label pairs for the mode dropdown; BuildScheduleEditor and SaveSchedule compare
        /// the stored mode against these exact values.
        /// </summary>
        private static readonly (string Value, string Text)[] ScheduleModeOptions =
        {
            ("Window", "Window"),
            ("Interval", "Interval")
        };

        /// <summary>
        /// Values are the strings stored in RecurrenceType and tested by the render and save
        /// branches; Daily has no branch of its own, so it shows no extra fields and SaveSchedule
        /// clears all day and date columns for it.
        /// </summary>
        private static readonly (string Value, string Text)[] RecurrenceTypeOptions =
        {
            ("OneTime", "One Time"),
            ("Daily", "Daily"),
            ("SelectedWeekdays", "Selected Weekdays"),
            ("Weekly", "Weekly"),
            ("Monthly", "Monthly"),
            ("Yearly", "Yearly")
        };

        /// <summary>
        /// The first entry maps to an empty WeeklyDay, which SaveSchedule rejects for weekly
        /// schedules.
        /// </summary>
        private static readonly (string Value, string Text)[] WeeklyDayOptions =
        {
            ("", "Select day"),
            ("Mon", "Mon"),
            ("Tue", "Tue"),
            ("Wed", "Wed"),
            ("Thu", "Thu"),
            ("Fri", "Fri"),
            ("Sat", "Sat"),
            ("Sun", "Sun")
        };

        /// <summary>
        /// Route value; each load and refresh looks the schedule up by this id.
        /// </summary>
        [Parameter] public int ScheduleId { get; set; }

        [Inject] private IScheduleWakeup ScheduleWakeup { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private IDbContextFactory<ESP32_Controller.Data.AppDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// Loaded with AsNoTracking and edited in place by the form bindings; it is only a working
        /// copy, and SaveSchedule copies its values onto a separately fetched tracked entity.
        /// </summary>
        private ESP32_Controller.Models.OutputSchedule? Schedule;
        private ESP32_Controller.Models.RoleOutput? ParentOutput;
        private ESP32_Controller.Models.Role? ParentRole;

        /// <summary>
        /// Starts true so the first render shows the loading text instead of a not-found message.
        /// </summary>
        private bool IsLoading = true;
        /// <summary>
        /// Set during save and toggle; with IsDeleting it disables the action buttons and pauses
        /// the live refresh.
        /// </summary>
        private bool IsSaving;
        private bool IsDeleting;
        private bool ConfirmDelete;
        private string Message = string.Empty;

        /// <summary>
        /// Periodic refresh timer; created once after the first load and stopped in Dispose.
        /// </summary>
        private System.Threading.Timer? _refreshTimer;
        private bool _disposed;

        /// <summary>
        /// Typed form values for fields the schedule stores as strings or dates; LoadSchedule fills
        /// them and SaveSchedule writes them back, so edits here reach Schedule only on save.
        /// </summary>
        private TimeOnly? StartTimeInput;
        private TimeOnly? EndTimeInput;
        private TimeOnly? AnchorStartTimeInput;
        private DateTime? OneTimeDateInput;
        private DateTime? ScheduleEndsAtInput;

        /// <summary>
        /// Checkbox state for SelectedWeekdays recurrence, rebuilt from DaysOfWeek on load and
        /// joined back into it on save.
        /// </summary>
        private bool Mon;
        private bool Tue;
        private bool Wed;
        private bool Thu;
        private bool Fri;
        private bool Sat;
        private bool Sun;
        /// <summary>
        /// Dropdown state for Weekly recurrence; holds the whole DaysOfWeek string as loaded.
        /// </summary>
        private string WeeklyDay = string.Empty;

        /// <summary>
        /// Renders one of three states inside the page and card wrappers: a loading message, a
        /// not-found section whose back button always goes to the role list, or the full editor.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Manage Schedule")));
            builder.CloseComponent();

            OpenScopedElement(builder, 10, "div", "manage-schedule-page");
            OpenScopedElement(builder, 20, "div", "manage-schedule-card");

            if (IsLoading)
            {
                OpenScopedElement(builder, 30, "div", "loading-text");
                builder.AddContent(33, "Loading schedule...");
                builder.CloseElement();
            }
            else if (Schedule is null)
            {
                OpenScopedElement(builder, 40, "div", "not-found-section");
                OpenScopedElement(builder, 43, "h1", null);
                builder.AddContent(46, "SCHEDULE NOT FOUND");
                builder.CloseElement();
                AddButton(builder, 47, "back-btn", EventCallback.Factory.Create<MouseEventArgs>(this, GoBackFallback), null, "BACK");
                builder.CloseElement();
            }
            else
            {
                // The region restarts sequence numbering, so the editor's own numbers from zero
                // cannot clash with those used here.
                builder.OpenRegion(50);
                BuildScheduleEditor(builder);
                builder.CloseRegion();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the editor from the current Schedule and form fields; which inputs appear depends
        /// on ScheduleMode and RecurrenceType, so changing either dropdown re-renders a different
        /// field set on the next render.
        /// </summary>
        private void BuildScheduleEditor(RenderTreeBuilder builder)
        {
            // While a save, toggle or delete is running, the status, save and delete buttons are
            // disabled to keep a second request from starting.
            var busy = IsSaving || IsDeleting;

            OpenScopedElement(builder, 0, "div", "header");
            OpenScopedElement(builder, 3, "div", null);
            OpenScopedElement(builder, 6, "div", "breadcrumb");
            builder.OpenElement(9, "a");
            builder.AddAttribute(10, "href", "/manage-output/" + (Schedule?.OutputId ?? 0));
            // The href stays in the markup, but a plain click is handled by GoBack instead of
            // browser navigation.
            builder.AddEventPreventDefaultAttribute(11, "onclick", true);
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(13, CssScope);
            builder.AddContent(14, "Back to Output");
            builder.CloseElement();
            OpenScopedElement(builder, 15, "span", "sep");
            builder.AddContent(18, "›");
            builder.CloseElement();
            OpenScopedElement(builder, 19, "span", null);
            builder.AddContent(22, "Manage Schedule");
            builder.CloseElement();
            builder.CloseElement();
            OpenScopedElement(builder, 23, "h1", null);
            builder.AddContent(26, "MANAGE SCHEDULE");
            builder.CloseElement();
            OpenScopedElement(builder, 27, "p", "subtitle");
            builder.AddContent(30, "Edit schedule timing, recurrence, and status");
            builder.CloseElement();
            builder.CloseElement();
            AddButton(builder, 31, "back-btn", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack), null, "BACK");
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(Message))
            {
                OpenScopedElement(builder, 40, "div", "message");
                builder.AddContent(43, Message);
                builder.CloseElement();
            }

            OpenScopedElement(builder, 50, "div", "context-strip");
            // Falls back to "Role N" when the output was found but its role was not, and to "-"
            // when the output itself is missing.
            AddContextPill(builder, 53, "Role", ParentRole?.Name ?? (ParentOutput != null ? $"Role {ParentOutput.RoleId}" : "-"));
            // Schedule is non-null here because BuildRenderTree only calls this method in that
            // case.
            AddContextPill(builder, 54, "Output", ParentOutput?.Name ?? $"Output {Schedule!.OutputId}");
            AddContextPill(builder, 55, "Schedule", Schedule!.Name);
            builder.CloseElement();

            OpenScopedElement(builder, 60, "div", "details-grid");

            OpenDetailBox(builder, 63, false, "Schedule ID");
            OpenScopedElement(builder, 70, "div", "detail-value");
            builder.AddContent(73, Schedule.ScheduleId);
            builder.CloseElement();
            builder.CloseElement();

            OpenDetailBox(builder, 80, false, "Schedule Name");
            AddTextInput(builder, 88, Schedule.Name, value => Schedule!.Name = value);
            builder.CloseElement();

            OpenDetailBox(builder, 90, false, "Schedule Mode");
            AddSelect(builder, 98, Schedule.ScheduleMode, value => Schedule!.ScheduleMode = value, ScheduleModeOptions);
            builder.CloseElement();

            OpenDetailBox(builder, 100, false, "Recurrence Type");
            AddSelect(builder, 108, Schedule.RecurrenceType, value => Schedule!.RecurrenceType = value, RecurrenceTypeOptions);
            builder.CloseElement();

            // Mode values other than Window and Interval render no timing inputs.
            if (Schedule.ScheduleMode == "Window")
            {
                OpenDetailBox(builder, 110, false, "Start Time");
                AddTimeInput(builder, 118, StartTimeInput, OnStartTimeInputChanged);
                builder.CloseElement();

                OpenDetailBox(builder, 120, false, "End Time");
                AddTimeInput(builder, 128, EndTimeInput, OnEndTimeInputChanged);
                builder.CloseElement();
            }
            else if (Schedule.ScheduleMode == "Interval")
            {
                OpenDetailBox(builder, 130, false, "Anchor Start Time");
                AddTimeInput(builder, 138, AnchorStartTimeInput, OnAnchorStartTimeInputChanged);
                builder.CloseElement();

                OpenDetailBox(builder, 140, false, "Interval (Minutes)");
                // No min is set on the interval and duration inputs; SaveSchedule is what requires
                // them to be above zero.
                AddNumberInput(builder, 148, null, null, Schedule.IntervalMinutes, value => Schedule!.IntervalMinutes = value);
                builder.CloseElement();

                OpenDetailBox(builder, 150, true, "Run Duration (Minutes)");
                AddNumberInput(builder, 158, null, null, Schedule.RunDurationMinutes, value => Schedule!.RunDurationMinutes = value);
                builder.CloseElement();
            }

            OpenDetailBox(builder, 160, true, "End Schedule At (Optional)");
            // ScheduleEndsAtInput is bound with second precision; SaveSchedule rejects a value not
            // later than the current local time.
            AddDateInput(builder, 168, "datetime-local", "yyyy-MM-ddTHH:mm:ss", ScheduleEndsAtInput, OnScheduleEndsAtInputChanged);
            builder.CloseElement();

            if (Schedule.RecurrenceType == "OneTime")
            {
                OpenDetailBox(builder, 170, true, "Date");
                AddDateInput(builder, 178, "date", "yyyy-MM-dd", OneTimeDateInput, OnOneTimeDateInputChanged);
                builder.CloseElement();
            }
            else if (Schedule.RecurrenceType == "SelectedWeekdays")
            {
                OpenDetailBox(builder, 180, true, "Days of Week");
                OpenScopedElement(builder, 188, "div", "checkbox-grid");
                AddCheckbox(builder, 191, "Mon", Mon, value => Mon = value);
                AddCheckbox(builder, 192, "Tue", Tue, value => Tue = value);
                AddCheckbox(builder, 193, "Wed", Wed, value => Wed = value);
                AddCheckbox(builder, 194, "Thu", Thu, value => Thu = value);
                AddCheckbox(builder, 195, "Fri", Fri, value => Fri = value);
                AddCheckbox(builder, 196, "Sat", Sat, value => Sat = value);
                AddCheckbox(builder, 197, "Sun", Sun, value => Sun = value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (Schedule.RecurrenceType == "Weekly")
            {
                OpenDetailBox(builder, 200, true, "Day of Week");
                AddSelect(builder, 208, WeeklyDay, value => WeeklyDay = value, WeeklyDayOptions);
                builder.CloseElement();
            }
            else if (Schedule.RecurrenceType == "Monthly")
            {
                OpenDetailBox(builder, 210, true, "Day of Month");
                // min and max are only browser hints; SaveSchedule checks the 1 to 31 range
                // itself.
                AddNumberInput(builder, 218, "1", "31", Schedule.DayOfMonth, value => Schedule!.DayOfMonth = value);
                builder.CloseElement();
            }
            else if (Schedule.RecurrenceType == "Yearly")
            {
                OpenDetailBox(builder, 220, false, "Month");
                AddNumberInput(builder, 228, "1", "12", Schedule.MonthOfYear, value => Schedule!.MonthOfYear = value);
                builder.CloseElement();

                OpenDetailBox(builder, 230, false, "Day of Month");
                AddNumberInput(builder, 238, "1", "31", Schedule.DayOfMonth, value => Schedule!.DayOfMonth = value);
                builder.CloseElement();
            }

            OpenDetailBox(builder, 240, true, "Status");
            // Clicking persists the flipped flag at once through ToggleEnabled, separately from
            // the Save button.
            AddButton(builder, 248, "toggle-status-btn " + (Schedule.IsEnabled ? "status-on" : "status-off"),
                EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEnabled), busy,
                Schedule.IsEnabled ? "ENABLED" : "DISABLED");
            builder.CloseElement();

            builder.CloseElement();

            OpenScopedElement(builder, 250, "div", "action-row");
            AddButton(builder, 253, "save-btn", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSchedule), busy,
                IsSaving ? "SAVING..." : "SAVE CHANGES");

            // Deleting takes two clicks: the first swaps this button for confirm and cancel
            // buttons.
            if (!ConfirmDelete)
            {
                AddButton(builder, 254, "delete-btn", EventCallback.Factory.Create<MouseEventArgs>(this, AskDelete), busy,
                    "DELETE SCHEDULE");
            }
            else
            {
                AddButton(builder, 255, "delete-confirm-btn", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSchedule), busy,
                    IsDeleting ? "DELETING..." : "CONFIRM DELETE");
                AddButton(builder, 256, "delete-cancel-btn", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete), busy,
                    "CANCEL");
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Opens an element, adds its class when given and the scope attribute. Each call takes
        /// three sequence numbers (sequence, +1, +2) even without a class, which is why callers
        /// step by three, e.g. 23 then 27 leaves room.
        /// </summary>
        private static void OpenScopedElement(RenderTreeBuilder builder, int sequence, string elementName, string? cssClass)
        {
            builder.OpenElement(sequence, elementName);
            if (cssClass is not null)
                builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, CssScope);
        }

        /// <summary>
        /// Opens a grid cell with its label and leaves the cell open for the caller to add the
        /// input and close it. Numbers used run sequence through sequence+8: with 80, the div takes
        /// 80 to 82, the label 83 to 85 and the text 86, so the input goes at 88.
        /// </summary>
        private static void OpenDetailBox(RenderTreeBuilder builder, int sequence, bool fullWidth, string label)
        {
            OpenScopedElement(builder, sequence, "div", fullWidth ? "detail-box full-width" : "detail-box");
            OpenScopedElement(builder, sequence + 3, "label", null);
            builder.AddContent(sequence + 6, label);
            builder.CloseElement();
        }

        /// <summary>
        /// Wrapped in a region so the fixed inner numbers 0 to 10 can be reused for each pill.
        /// </summary>
        private static void AddContextPill(RenderTreeBuilder builder, int sequence, string label, string? value)
        {
            builder.OpenRegion(sequence);
            OpenScopedElement(builder, 0, "div", "context-pill");
            OpenScopedElement(builder, 3, "span", "context-label");
            builder.AddContent(6, label);
            builder.CloseElement();
            OpenScopedElement(builder, 7, "span", "context-value");
            builder.AddContent(10, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// A null disabled omits the attribute entirely, so the not-found and header back buttons
        /// stay clickable while the editor is busy.
        /// </summary>
        private static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, bool? disabled, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, "onclick", onClick);
            if (disabled.HasValue)
                builder.AddAttribute(3, "disabled", disabled.Value);
            builder.AddAttribute(4, CssScope);
            builder.AddContent(5, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Two-way binding by hand: the value is formatted for display, the onchange binder
        /// converts the posted string and calls the setter, and SetUpdatesAttributeName tells the
        /// renderer this event updates value so the DOM stays in step.
        /// </summary>
        private void AddTextInput(RenderTreeBuilder builder, int sequence, string value, Action<string> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "class", "form-input");
            builder.AddAttribute(2, "value", BindConverter.FormatValue(value));
            // The setters passed in write directly into Schedule fields or page fields, so an edit
            // changes only in-memory state until a save.
            builder.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(4, CssScope);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Selecting an option calls the setter with that option's Value string, not its display
        /// text.
        /// </summary>
        private void AddSelect(RenderTreeBuilder builder, int sequence, string value, Action<string> setter, (string Value, string Text)[] options)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "class", "form-select");
            builder.AddAttribute(2, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(4, CssScope);

            // Each option reuses sequence numbers 5 to 8; repeated numbers inside a loop are how
            // the renderer matches generated children.
            foreach (var option in options)
            {
                builder.OpenElement(5, "option");
                builder.AddAttribute(6, "value", option.Value);
                builder.AddAttribute(7, CssScope);
                builder.AddContent(8, option.Text);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Uses HH:mm:ss with the invariant culture to match the browser time input value format; a
        /// cleared input binds as null.
        /// </summary>
        private void AddTimeInput(RenderTreeBuilder builder, int sequence, TimeOnly? value, Action<TimeOnly?> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "time");
            builder.AddAttribute(2, "class", "form-input");
            builder.AddAttribute(3, "value", BindConverter.FormatValue(value, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(5, CssScope);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The caller supplies both the input type and the matching format: yyyy-MM-dd for date and
        /// yyyy-MM-ddTHH:mm:ss for datetime-local.
        /// </summary>
        private void AddDateInput(RenderTreeBuilder builder, int sequence, string type, string format, DateTime? value, Action<DateTime?> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", type);
            builder.AddAttribute(2, "class", "form-input");
            builder.AddAttribute(3, "value", BindConverter.FormatValue(value, format, CultureInfo.InvariantCulture));
            builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, format, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(5, CssScope);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// min and max are given as strings and only emitted when non-null, so the interval and
        /// duration inputs get no bounds.
        /// </summary>
        private void AddNumberInput(RenderTreeBuilder builder, int sequence, string? min, string? max, int? value, Action<int?> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "number");
            if (min is not null)
                builder.AddAttribute(2, "min", min);
            if (max is not null)
                builder.AddAttribute(3, "max", max);
            builder.AddAttribute(4, "class", "form-input");
            builder.AddAttribute(5, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(7, CssScope);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Binds to the checked attribute rather than value, with the day name shown in a span
        /// after the box.
        /// </summary>
        private void AddCheckbox(RenderTreeBuilder builder, int sequence, string day, bool value, Action<bool> setter)
        {
            builder.OpenRegion(sequence);
            OpenScopedElement(builder, 0, "label", "check-option");
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "type", "checkbox");
            builder.AddAttribute(5, "checked", BindConverter.FormatValue(value));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("checked");
            builder.AddAttribute(7, CssScope);
            builder.CloseElement();
            builder.AddContent(8, " ");
            OpenScopedElement(builder, 9, "span", null);
            builder.AddContent(12, day);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The timer starts only after the first load finishes, so refresh never runs before
        /// Schedule and the form fields are set.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadSchedule();
            StartRefreshTimer();
        }

        /// <summary>
        /// The framework also runs this after OnInitializedAsync on first render, so the schedule
        /// is read twice then. Each later run reloads from the database and clears the message,
        /// delete confirmation and any unsaved edits.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await LoadSchedule();
        }

        private void StartRefreshTimer()
        {
            // Disposes any timer left from an earlier call so two timers never run at once.
            _refreshTimer?.Dispose();
            // Leaving the page while the first load awaited disposes it before this runs, and a
            // timer made then would never be stopped.
            if (_disposed) return;
            // Fires first after five seconds and then every five seconds on a thread-pool thread.
            _refreshTimer = new System.Threading.Timer(async _ =>
            {
                try
                {
                    // InvokeAsync moves the refresh onto the component's dispatcher, so state
                    // changes and StateHasChanged do not race with event handlers.
                    await InvokeAsync(async () =>
                    {
                        await RefreshLiveStateAsync();
                        StateHasChanged();
                    });
                }
                catch (Exception ex)
                {
                    // An exception is only written to the console, so one failed tick does not
                    // stop later ticks.
                    Console.WriteLine($"ManageSchedule auto-refresh error: {ex}");
                }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Reloads everything for ScheduleId with a fresh context. Parent output and role are
        /// cleared first so values from a previous id cannot remain when the new schedule or its
        /// parents are missing.
        /// </summary>
        private async Task LoadSchedule()
        {
            IsLoading = true;
            Message = string.Empty;
            // A pending delete confirmation is dropped on every load.
            ConfirmDelete = false;

            await using var db = await DbFactory.CreateDbContextAsync();

            Schedule = await db.OutputSchedules
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.ScheduleId == ScheduleId);

            ParentOutput = null;
            ParentRole = null;

            if (Schedule is not null)
            {
                ParentOutput = await db.RoleOutputs
                    .AsNoTracking()
                    .FirstOrDefaultAsync(o => o.OutputId == Schedule.OutputId);

                if (ParentOutput is not null)
                {
                    ParentRole = await db.Roles
                        .AsNoTracking()
                        .FirstOrDefaultAsync(r => r.RoleId == ParentOutput.RoleId);
                }

                // Stored times are strings; an unparseable or empty value becomes null, and a
                // Window schedule then cannot be saved until both times are entered again.
                StartTimeInput = ParseTime(Schedule.StartTime);
                EndTimeInput = ParseTime(Schedule.EndTime);
                AnchorStartTimeInput = ParseTime(Schedule.AnchorStartTime);
                OneTimeDateInput = Schedule.OneTimeDate;
                ScheduleEndsAtInput = Schedule.ScheduleEndsAt;

                LoadRecurrenceUiFromSchedule();
            }

            // Stays true for the whole load, which also makes RefreshLiveStateAsync skip any tick
            // that overlaps it.
            IsLoading = false;
        }

        /// <summary>
        /// Copies only the stored enabled flag and the parent output and role names into the page,
        /// so form edits in progress are kept. A schedule deleted elsewhere leaves the page
        /// unchanged.
        /// </summary>
        private async Task RefreshLiveStateAsync()
        {
            if (IsLoading || IsSaving || IsDeleting || Schedule is null)
                return;

            await using var db = await DbFactory.CreateDbContextAsync();

            var liveSchedule = await db.OutputSchedules
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.ScheduleId == ScheduleId);

            if (liveSchedule is null)
                return;

            Schedule.IsEnabled = liveSchedule.IsEnabled;

            // If the output is no longer found, ParentOutput becomes null while ParentRole keeps
            // its previous value.
            ParentOutput = await db.RoleOutputs
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.OutputId == liveSchedule.OutputId);

            if (ParentOutput is not null)
            {
                ParentRole = await db.Roles
                    .AsNoTracking()
                    .FirstOrDefaultAsync(r => r.RoleId == ParentOutput.RoleId);
            }
        }

        /// <summary>
        /// Resets all day state first so a schedule of another recurrence type shows no leftover
        /// selection.
        /// </summary>
        private void LoadRecurrenceUiFromSchedule()
        {
            Mon = false;
            Tue = false;
            Wed = false;
            Thu = false;
            Fri = false;
            Sat = false;
            Sun = false;
            WeeklyDay = string.Empty;

            if (Schedule is null || string.IsNullOrWhiteSpace(Schedule.DaysOfWeek))
                return;

            if (Schedule.RecurrenceType == "SelectedWeekdays")
            {
                // Splits on commas, trims and drops empties, so "Mon, Wed,,Fri" sets Mon, Wed and
                // Fri. Matching is exact, so "mon" sets nothing.
                var days = Schedule.DaysOfWeek
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                Mon = days.Contains("Mon");
                Tue = days.Contains("Tue");
                Wed = days.Contains("Wed");
                Thu = days.Contains("Thu");
                Fri = days.Contains("Fri");
                Sat = days.Contains("Sat");
                Sun = days.Contains("Sun");
            }
            else if (Schedule.RecurrenceType == "Weekly")
            {
                // Weekly keeps the whole stored string rather than parsing it as a list.
                WeeklyDay = Schedule.DaysOfWeek;
            }
        }

        /// <summary>
        /// Parses with TimeOnly.TryParse and the current culture; "07:30" gives 07:30, while blank
        /// or unparseable text gives null instead of throwing.
        /// </summary>
        private TimeOnly? ParseTime(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (TimeOnly.TryParse(value, out var parsed))
                return parsed;

            return null;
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

        /// <summary>
        /// Validates by mode, then by recurrence, and only then writes to the database. Values are
        /// written onto Schedule as checks pass, so an early return can leave earlier assignments
        /// on the in-memory copy while nothing is persisted.
        /// </summary>
        private async Task SaveSchedule()
        {
            if (Schedule is null)
                return;

            Message = string.Empty;

            if (string.IsNullOrWhiteSpace(Schedule.Name))
            {
                Message = "Schedule name is required.";
                return;
            }

            // Copied before the mode checks, but checked against the current time only after them.
            Schedule.ScheduleEndsAt = ScheduleEndsAtInput;

            if (Schedule.ScheduleMode == "Window")
            {
                if (StartTimeInput is null || EndTimeInput is null)
                {
                    Message = "Start time and end time are required for window schedules.";
                    return;
                }

                // Times are stored as hour and minute text, so 07:30:45 from the input is saved as
                // "07:30".
                Schedule.StartTime = StartTimeInput.Value.ToString("HH:mm");
                Schedule.EndTime = EndTimeInput.Value.ToString("HH:mm");
                // Clears the other mode's columns so a stored schedule holds only the fields its
                // mode uses.
                Schedule.AnchorStartTime = null;
                Schedule.IntervalMinutes = null;
                Schedule.RunDurationMinutes = null;
            }
            else if (Schedule.ScheduleMode == "Interval")
            {
                if (AnchorStartTimeInput is null)
                {
                    Message = "Anchor start time is required for interval schedules.";
                    return;
                }

                // Interval and duration are bound directly into Schedule, so they are checked
                // there rather than in separate form fields.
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

            if (Schedule.ScheduleEndsAt.HasValue && Schedule.ScheduleEndsAt.Value <= DateTime.Now)
            {
                Message = "End schedule time must be in the future.";
                return;
            }

            // Each recurrence branch nulls the columns it does not use. For OneTime they are
            // cleared before the date check.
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

                // Keeps only the date part, dropping any time component.
                Schedule.OneTimeDate = OneTimeDateInput.Value.Date;
            }
            else if (Schedule.RecurrenceType == "SelectedWeekdays")
            {
                Schedule.OneTimeDate = null;
                Schedule.DayOfMonth = null;
                Schedule.MonthOfYear = null;

                var selectedDays = new List<string>();
                // Days are collected in Monday-to-Sunday order, so checking Wed then Mon still
                // stores "Mon,Wed".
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

                // DayOfMonth is already bound into Schedule, so Monthly only validates it; 31 is
                // accepted regardless of month length.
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
                // Any other recurrence value, such as Daily, keeps no day, month or date columns.
                Schedule.OneTimeDate = null;
                Schedule.DaysOfWeek = null;
                Schedule.DayOfMonth = null;
                Schedule.MonthOfYear = null;
            }

            IsSaving = true;

            await using var db = await DbFactory.CreateDbContextAsync();

            // Fetched with tracking so the property assignments below become an update on
            // SaveChangesAsync.
            var existing = await db.OutputSchedules.FirstOrDefaultAsync(s => s.ScheduleId == Schedule.ScheduleId);
            if (existing is null)
            {
                IsSaving = false;
                Message = "Schedule not found.";
                return;
            }

            // OutputId and ScheduleId are not copied, so a save never moves the schedule to
            // another output.
            existing.Name = Schedule.Name;
            existing.ScheduleMode = Schedule.ScheduleMode;
            existing.RecurrenceType = Schedule.RecurrenceType;
            existing.IsEnabled = Schedule.IsEnabled;
            existing.StartTime = Schedule.StartTime;
            existing.EndTime = Schedule.EndTime;
            existing.AnchorStartTime = Schedule.AnchorStartTime;
            existing.IntervalMinutes = Schedule.IntervalMinutes;
            existing.RunDurationMinutes = Schedule.RunDurationMinutes;
            existing.OneTimeDate = Schedule.OneTimeDate;
            existing.DaysOfWeek = Schedule.DaysOfWeek;
            existing.DayOfMonth = Schedule.DayOfMonth;
            existing.MonthOfYear = Schedule.MonthOfYear;
            existing.ScheduleEndsAt = Schedule.ScheduleEndsAt;

            await db.SaveChangesAsync();

            IsSaving = false;
            // Signalled only after the write succeeds, so whatever waits on the wakeup reads the
            // saved row.
            ScheduleWakeup.Signal();
            Message = "Schedule updated successfully.";
        }

        /// <summary>
        /// Flips the flag stored in the database rather than the page's copy, then mirrors the
        /// result back; other unsaved form edits are kept but not saved.
        /// </summary>
        private async Task ToggleEnabled()
        {
            if (Schedule is null)
                return;

            // Reuses IsSaving, so during a toggle the buttons are disabled and the save button
            // reads SAVING....
            IsSaving = true;
            Message = string.Empty;

            await using var db = await DbFactory.CreateDbContextAsync();

            var existing = await db.OutputSchedules.FirstOrDefaultAsync(s => s.ScheduleId == Schedule.ScheduleId);
            if (existing is null)
            {
                IsSaving = false;
                Message = "Schedule not found.";
                return;
            }

            existing.IsEnabled = !existing.IsEnabled;
            await db.SaveChangesAsync();

            Schedule.IsEnabled = existing.IsEnabled;

            IsSaving = false;
            ScheduleWakeup.Signal();
        }

        /// <summary>
        /// Only switches the buttons to their confirm state; nothing is deleted yet.
        /// </summary>
        private void AskDelete()
        {
            ConfirmDelete = true;
            Message = string.Empty;
        }

        private void CancelDelete()
        {
            ConfirmDelete = false;
        }

        /// <summary>
        /// Deletes the row and navigates to its parent output. IsDeleting stays set on success
        /// because the page is left.
        /// </summary>
        private async Task DeleteSchedule()
        {
            if (Schedule is null)
                return;

            IsDeleting = true;

            await using var db = await DbFactory.CreateDbContextAsync();

            var existing = await db.OutputSchedules.FirstOrDefaultAsync(s => s.ScheduleId == Schedule.ScheduleId);
            if (existing is null)
            {
                IsDeleting = false;
                Message = "Schedule not found.";
                return;
            }

            // The output id is read before Remove so it is still available for the navigation
            // below.
            var parentOutputId = existing.OutputId;

            db.OutputSchedules.Remove(existing);
            await db.SaveChangesAsync();
            ScheduleWakeup.Signal();

            Nav.NavigateTo($"/manage-output/{parentOutputId}");
        }

        /// <summary>
        /// Returns to the schedule's output page, or to the role list when no schedule is loaded.
        /// </summary>
        private void GoBack()
        {
            if (Schedule is not null)
            {
                Nav.NavigateTo($"/manage-output/{Schedule.OutputId}");
            }
            else
            {
                Nav.NavigateTo("/all-roles");
            }
        }

        private void GoBackFallback()
        {
            Nav.NavigateTo("/all-roles");
        }

        /// <summary>
        /// Setting _disposed first makes a StartRefreshTimer that runs after this return without
        /// creating a timer.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _refreshTimer?.Dispose();
        }

        /// <summary>
        /// Applies the interactive server render mode to the page, which the click handlers,
        /// bindings and timer-driven re-renders depend on.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
