/*
 * A Blazor page for signed-in users at /manage-output/{id} that shows one output row with its
 * parent role and schedules. It lets the user edit the output's name, GPIO pin and type, toggle
 * its status, save it or delete it, and move on to schedule pages. OnInitializedAsync and
 * OnParametersSetAsync fill the fields through LoadOutputData, each query batch using its own
 * short-lived DbContext from the factory. BuildRenderTree then draws those fields through the
 * Render helpers. Input bindings change only the in-memory Output copy until Save writes it back,
 * while ToggleStatus and Delete write to the database at once. A five-second timer started after
 * the first load refreshes status and schedules, and Dispose stops it.
 */
using System.Globalization;
using ESP32_Controller.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace ESP32_Controller.Components.Pages
{
    /// <summary>
    /// Authorize turns away users who fail the default authorization policy. The :int constraint
    /// means non-numeric ids never match this route. The nested attribute gives the page the
    /// interactive server render mode, which the onclick and onchange handlers below need in order
    /// to reach a live component.
    /// </summary>
    [Authorize]
    [Route("/manage-output/{outputId:int}")]
    [ManageOutput.InteractiveServerRenderModeAttribute]
    public class ManageOutput : ComponentBase, IDisposable
    {
        /// <summary>
        /// This attribute has no value and is added to every rendered element. The literal markup
        /// strings further down contain the same text inline, so styles scoped to this page match
        /// both; a change here has to be repeated in those strings.
        /// </summary>
        private const string CssScope = "b-tnjsfncn4f";

        [Parameter]
        public int OutputId { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private IDbContextFactory<ESP32_Controller.Data.AppDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// Detached copy of the output row. The input bindings write straight into it, and nothing
        /// reaches the database until Save or ToggleStatus runs. After loading, null means the id
        /// matched no row, which BuildRenderTree shows as the not-found view.
        /// </summary>
        private RoleOutput? Output;
        private Role? ParentRole;
        /// <summary>
        /// Starts as an empty list rather than null, so RenderSchedules can read Count before any
        /// load has finished.
        /// </summary>
        private List<OutputSchedule> Schedules = new();

        /// <summary>
        /// Starts true so that a render happening while OnInitializedAsync is still awaiting the
        /// database shows the loading text instead of reading Output.
        /// </summary>
        private bool IsLoading = true;
        /// <summary>
        /// IsSaving and IsDeleting disable the action buttons while a write is running. They also
        /// make RefreshLiveStateAsync skip, so a timer tick cannot replace Output values in the
        /// middle of a write.
        /// </summary>
        private bool IsSaving;
        private bool IsDeleting;
        /// <summary>
        /// Chooses between the single delete button and the confirm and cancel pair in
        /// RenderActions.
        /// </summary>
        private bool ConfirmDelete;
        /// <summary>
        /// Result or validation text shown under the header; an empty or whitespace value hides
        /// that block.
        /// </summary>
        private string Message = string.Empty;

        private System.Threading.Timer? _refreshTimer;
        /// <summary>
        /// Set by Dispose so that StartRefreshTimer can tell the page is already gone.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Picks one of three views: loading text while IsLoading is set, a not-found block with a
        /// back button when the load found no row, or the full editor built by the five Render
        /// helpers in order. The two outer card divs are opened before the branch and closed after
        /// it, so every view sits in the same wrapper. Sequence numbers are fixed per call site and
        /// the renderer compares them between renders, so each call keeps its own number, even
        /// inside loops.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Manage Output")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "manage-output-page");
            builder.AddAttribute(6, CssScope);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "manage-output-card");
            builder.AddAttribute(9, CssScope);

            if (IsLoading)
            {
                builder.AddMarkupContent(10, "<div class=\"loading-text\" b-tnjsfncn4f>Loading output...</div>");
            }
            else if (Output == null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "not-found-section");
                builder.AddAttribute(13, CssScope);
                builder.AddMarkupContent(14, "<h1 b-tnjsfncn4f>OUTPUT NOT FOUND</h1>\r\n                ");
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", "back-btn");
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                builder.AddAttribute(18, CssScope);
                builder.AddContent(19, "BACK");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                RenderHeader(builder);
                RenderContextStrip(builder);
                RenderDetails(builder);
                RenderActions(builder);
                RenderSchedules(builder);
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws the breadcrumb, titles and back button, then the message line. The breadcrumb link
        /// carries a real href to the parent role but prevents the default navigation, so an
        /// ordinary click runs GoBack just like the button does.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "header");
            builder.AddAttribute(22, CssScope);
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, CssScope);

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "breadcrumb");
            builder.AddAttribute(27, CssScope);
            builder.OpenElement(28, "a");
            builder.AddAttribute(29, "href", $"/manage-role/{Output?.RoleId ?? 0}");
            builder.AddEventPreventDefaultAttribute(30, "onclick", true);
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(32, CssScope);
            builder.AddContent(33, "Back to Role");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n                        ");
            builder.AddMarkupContent(35, "<span class=\"sep\" b-tnjsfncn4f>›</span>\r\n                        ");
            builder.AddMarkupContent(36, "<span b-tnjsfncn4f>Manage Output</span>");
            builder.CloseElement();

            builder.AddMarkupContent(37, "\r\n                    ");
            builder.AddMarkupContent(38, "<h1 b-tnjsfncn4f>MANAGE OUTPUT</h1>\r\n                    ");
            builder.AddMarkupContent(39, "<p class=\"subtitle\" b-tnjsfncn4f>Edit output settings and schedules</p>");
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n\r\n                ");

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "back-btn");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(45, "aria-label", "Back to role");
            builder.AddAttribute(46, CssScope);
            builder.AddContent(47, "BACK");
            builder.CloseElement();
            builder.CloseElement();

            // Message holds texts such as "Saved successfully." or "Name is required."; it is
            // cleared at the start of each load, save and toggle.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "message");
                builder.AddAttribute(50, CssScope);
                builder.AddContent(51, Message);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Only the loaded branch of BuildRenderTree calls this, so Output is non-null here.
        /// </summary>
        private void RenderContextStrip(RenderTreeBuilder builder)
        {
            var output = Output!;

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "context-strip");
            builder.AddAttribute(54, CssScope);

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "context-pill");
            builder.AddAttribute(57, CssScope);
            builder.AddMarkupContent(58, "<span class=\"context-label\" b-tnjsfncn4f>Role</span>\r\n                    ");
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "context-value");
            builder.AddAttribute(61, CssScope);
            // Falls back to the numeric id when the role lookup found nothing, giving for example
            // "Role 7".
            builder.AddContent(62, ParentRole?.Name ?? $"Role {output.RoleId}");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n\r\n                ");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "context-pill");
            builder.AddAttribute(66, CssScope);
            builder.AddMarkupContent(67, "<span class=\"context-label\" b-tnjsfncn4f>Output</span>\r\n                    ");
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "context-value");
            builder.AddAttribute(70, CssScope);
            builder.AddContent(71, output.Name);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders the read-only id plus the editable name, pin and type, and the status toggle.
        /// The three inputs change only the page copy, while the status button writes to the
        /// database at once.
        /// </summary>
        private void RenderDetails(RenderTreeBuilder builder)
        {
            var output = Output!;

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "details-grid");
            builder.AddAttribute(74, CssScope);

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "detail-box");
            builder.AddAttribute(77, CssScope);
            builder.AddMarkupContent(78, "<label b-tnjsfncn4f>Output ID</label>\r\n                    ");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "detail-value");
            builder.AddAttribute(81, CssScope);
            builder.AddContent(82, output.OutputId);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "\r\n\r\n                ");

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "detail-box");
            builder.AddAttribute(86, CssScope);
            builder.AddMarkupContent(87, "<label for=\"outputName\" b-tnjsfncn4f>Name</label>\r\n                    ");
            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "id", "outputName");
            builder.AddAttribute(90, "class", "form-input");
            builder.AddAttribute(91, "value", BindConverter.FormatValue(output.Name));
            // The binder sets Output.Name on the change event, which fires on blur or Enter rather
            // than on each keystroke. SetUpdatesAttributeName marks value as the attribute this
            // event updates, so the renderer keeps the shown text and the field in step.
            builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Output!.Name = value, output.Name));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(93, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\r\n\r\n                ");

            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "detail-box");
            builder.AddAttribute(97, CssScope);
            builder.AddMarkupContent(98, "<label for=\"gpioPin\" b-tnjsfncn4f>GPIO Pin</label>\r\n                    ");
            builder.OpenElement(99, "input");
            builder.AddAttribute(100, "id", "gpioPin");
            builder.AddAttribute(101, "type", "number");
            builder.AddAttribute(102, "class", "form-input");
            builder.AddAttribute(103, "value", BindConverter.FormatValue(output.GpioPin, CultureInfo.InvariantCulture));
            // Both formatting and parsing use the invariant culture, so the number text does not
            // depend on the server's locale.
            builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => Output!.GpioPin = value, output.GpioPin, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(105, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n\r\n                ");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "detail-box");
            builder.AddAttribute(109, CssScope);
            builder.AddMarkupContent(110, "<label for=\"outputType\" b-tnjsfncn4f>Type</label>\r\n                    ");
            // Offers three fixed values, and the chosen string is written as-is into Output.Type.
            builder.OpenElement(111, "select");
            builder.AddAttribute(112, "id", "outputType");
            builder.AddAttribute(113, "class", "form-select");
            builder.AddAttribute(114, "value", BindConverter.FormatValue(output.Type));
            builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Output!.Type = value, output.Type));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(116, CssScope);
            builder.OpenElement(117, "option");
            builder.AddAttribute(118, "value", "Relay");
            builder.AddAttribute(119, CssScope);
            builder.AddContent(120, "Relay");
            builder.CloseElement();
            builder.AddMarkupContent(121, "\r\n                        ");
            builder.OpenElement(122, "option");
            builder.AddAttribute(123, "value", "PWM");
            builder.AddAttribute(124, CssScope);
            builder.AddContent(125, "PWM");
            builder.CloseElement();
            builder.AddMarkupContent(126, "\r\n                        ");
            builder.OpenElement(127, "option");
            builder.AddAttribute(128, "value", "Sensor");
            builder.AddAttribute(129, CssScope);
            builder.AddContent(130, "Sensor");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(131, "\r\n\r\n                ");

            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "detail-box full-width");
            builder.AddAttribute(134, CssScope);
            builder.AddMarkupContent(135, "<label b-tnjsfncn4f>Status</label>\r\n                    ");
            // Its class and label follow the current Status. Clicking runs ToggleStatus, which
            // writes immediately, and the button is disabled while a save or delete is running so
            // that a second write cannot start from it.
            builder.OpenElement(136, "button");
            builder.AddAttribute(137, "type", "button");
            builder.AddAttribute(138, "class", "toggle-status-btn " + (output.Status ? "status-on" : "status-off"));
            builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleStatus));
            builder.AddAttribute(140, "disabled", IsSaving || IsDeleting);
            builder.AddAttribute(141, "aria-pressed", output.Status);
            builder.AddAttribute(142, CssScope);
            builder.AddContent(143, output.Status ? "ON" : "OFF");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders the save and delete controls. Delete takes two steps: the first click only sets
        /// ConfirmDelete, which swaps in the confirm and cancel buttons on the next render, and
        /// only the confirm button calls Delete.
        /// </summary>
        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "action-row");
            builder.AddAttribute(146, CssScope);

            builder.OpenElement(147, "button");
            builder.AddAttribute(148, "type", "button");
            builder.AddAttribute(149, "class", "save-btn");
            builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // All action buttons share this disabled test, so none can start while another write
            // is in progress.
            builder.AddAttribute(151, "disabled", IsSaving || IsDeleting);
            builder.AddAttribute(152, CssScope);
            builder.AddContent(153, IsSaving ? "SAVING..." : "SAVE");
            builder.CloseElement();

            if (!ConfirmDelete)
            {
                builder.OpenElement(154, "button");
                builder.AddAttribute(155, "class", "delete-btn");
                builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskDelete));
                builder.AddAttribute(157, "disabled", IsSaving || IsDeleting);
                builder.AddAttribute(158, CssScope);
                builder.AddMarkupContent(159, "\r\n                        DELETE\r\n                    ");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(160, "button");
                builder.AddAttribute(161, "type", "button");
                builder.AddAttribute(162, "class", "delete-confirm-btn");
                builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
                builder.AddAttribute(164, "disabled", IsSaving || IsDeleting);
                builder.AddAttribute(165, CssScope);
                builder.AddContent(166, IsDeleting ? "DELETING..." : "CONFIRM DELETE");
                builder.CloseElement();

                builder.OpenElement(167, "button");
                builder.AddAttribute(168, "type", "button");
                builder.AddAttribute(169, "class", "delete-cancel-btn");
                builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                builder.AddAttribute(171, "disabled", IsSaving || IsDeleting);
                builder.AddAttribute(172, CssScope);
                builder.AddMarkupContent(173, "\r\n                        CANCEL\r\n                    ");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Renders the header with the add button, then either the empty note or the schedules
        /// drawn twice. The same list, in the same ScheduleId order, is drawn once as desktop cards
        /// and once as mobile cards; which set is visible is left to the page styles.
        /// </summary>
        private void RenderSchedules(RenderTreeBuilder builder)
        {
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "class", "schedules-section");
            builder.AddAttribute(176, CssScope);

            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "schedules-header");
            builder.AddAttribute(179, CssScope);
            builder.AddMarkupContent(180, "<div b-tnjsfncn4f><h2 b-tnjsfncn4f>SCHEDULES</h2>\r\n                        <p b-tnjsfncn4f>View and manage schedules for this output</p></div>\r\n\r\n                    ");
            builder.OpenElement(181, "button");
            builder.AddAttribute(182, "class", "top-action-btn");
            builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSchedule));
            builder.AddAttribute(184, CssScope);
            builder.AddMarkupContent(185, "\r\n                        ADD NEW SCHEDULE\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            if (Schedules.Count == 0)
            {
                builder.AddMarkupContent(186, "<div class=\"empty-schedules\" b-tnjsfncn4f>\r\n                        No schedules added yet.\r\n                    </div>");
            }
            else
            {
                builder.OpenElement(187, "div");
                builder.AddAttribute(188, "class", "schedule-list desktop-schedule-list");
                builder.AddAttribute(189, CssScope);

                foreach (var schedule in Schedules)
                {
                    builder.OpenElement(190, "div");
                    builder.AddAttribute(191, "class", "schedule-card");
                    builder.AddAttribute(192, CssScope);
                    builder.OpenElement(193, "div");
                    builder.AddAttribute(194, "class", "schedule-card-top");
                    builder.AddAttribute(195, CssScope);

                    builder.OpenElement(196, "div");
                    builder.AddAttribute(197, "class", "schedule-left");
                    builder.AddAttribute(198, CssScope);
                    builder.OpenElement(199, "div");
                    builder.AddAttribute(200, "class", "schedule-name");
                    builder.AddAttribute(201, CssScope);
                    builder.AddContent(202, schedule.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(203, "\r\n                                        ");
                    builder.OpenElement(204, "div");
                    builder.AddAttribute(205, "class", "schedule-summary");
                    builder.AddAttribute(206, CssScope);
                    builder.AddContent(207, BuildScheduleSummary(schedule));
                    builder.CloseElement();
                    builder.AddMarkupContent(208, "\r\n                                        ");
                    builder.OpenElement(209, "div");
                    builder.AddAttribute(210, "class", "schedule-detail");
                    builder.AddAttribute(211, CssScope);
                    builder.AddContent(212, BuildRecurrenceSummary(schedule));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(213, "\r\n\r\n                                    ");

                    builder.OpenElement(214, "div");
                    builder.AddAttribute(215, "class", "schedule-right");
                    builder.AddAttribute(216, CssScope);
                    builder.OpenElement(217, "span");
                    builder.AddAttribute(218, "class", "status-badge " + (schedule.IsEnabled ? "online" : "offline"));
                    builder.AddAttribute(219, CssScope);
                    builder.AddContent(220, schedule.IsEnabled ? "Enabled" : "Disabled");
                    builder.CloseElement();
                    builder.AddMarkupContent(221, "\r\n\r\n                                        ");
                    builder.OpenElement(222, "button");
                    builder.AddAttribute(223, "class", "manage-btn");
                    // foreach gives each iteration its own schedule variable, so each button's
                    // lambda keeps the id of its own card.
                    builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageSchedule(schedule.ScheduleId)));
                    builder.AddAttribute(225, CssScope);
                    builder.AddMarkupContent(226, "\r\n                                            MANAGE\r\n                                        ");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();

                // The second pass over the same list adds the schedule id line, which the desktop
                // cards omit.
                builder.OpenElement(227, "div");
                builder.AddAttribute(228, "class", "mobile-cards");
                builder.AddAttribute(229, CssScope);

                foreach (var schedule in Schedules)
                {
                    builder.OpenElement(230, "div");
                    builder.AddAttribute(231, "class", "schedule-mobile-card");
                    builder.AddAttribute(232, CssScope);

                    builder.OpenElement(233, "div");
                    builder.AddAttribute(234, "class", "schedule-mobile-top");
                    builder.AddAttribute(235, CssScope);
                    builder.OpenElement(236, "div");
                    builder.AddAttribute(237, CssScope);
                    builder.OpenElement(238, "div");
                    builder.AddAttribute(239, "class", "mobile-schedule-id");
                    builder.AddAttribute(240, CssScope);
                    builder.AddContent(241, "Schedule ID: ");
                    builder.AddContent(242, schedule.ScheduleId);
                    builder.CloseElement();
                    builder.AddMarkupContent(243, "\r\n                                        ");
                    builder.OpenElement(244, "div");
                    builder.AddAttribute(245, "class", "mobile-schedule-name");
                    builder.AddAttribute(246, CssScope);
                    builder.AddContent(247, schedule.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(248, "\r\n\r\n                                    ");
                    builder.OpenElement(249, "span");
                    builder.AddAttribute(250, "class", "status-badge " + (schedule.IsEnabled ? "online" : "offline"));
                    builder.AddAttribute(251, CssScope);
                    builder.AddContent(252, schedule.IsEnabled ? "Enabled" : "Disabled");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(253, "\r\n\r\n                                ");

                    builder.OpenElement(254, "div");
                    builder.AddAttribute(255, "class", "mobile-schedule-summary");
                    builder.AddAttribute(256, CssScope);
                    builder.AddContent(257, BuildScheduleSummary(schedule));
                    builder.CloseElement();
                    builder.AddMarkupContent(258, "\r\n                                ");
                    builder.OpenElement(259, "div");
                    builder.AddAttribute(260, "class", "mobile-schedule-detail");
                    builder.AddAttribute(261, CssScope);
                    builder.AddContent(262, BuildRecurrenceSummary(schedule));
                    builder.CloseElement();
                    builder.AddMarkupContent(263, "\r\n\r\n                                ");

                    builder.OpenElement(264, "button");
                    builder.AddAttribute(265, "class", "manage-btn full-width-btn");
                    builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageSchedule(schedule.ScheduleId)));
                    builder.AddAttribute(267, CssScope);
                    builder.AddMarkupContent(268, "\r\n                                    MANAGE SCHEDULE\r\n                                ");
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The first load finishes before the timer is created, so no refresh tick can arrive
        /// before Output has been set.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadOutputData();
            StartRefreshTimer();
        }

        /// <summary>
        /// Runs after initialization and again whenever the route parameter changes, for example
        /// when moving from one output's page to another while the component is reused. The reload
        /// keeps Output and Schedules matched to OutputId.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await LoadOutputData();
        }

        private void StartRefreshTimer()
        {
            // Disposes any earlier timer so that repeated starts never leave two timers refreshing
            // the same page. Leaving the page while the first load awaited disposes it before this
            // runs, and a timer made then would never be stopped.
            _refreshTimer?.Dispose();
            if (_disposed) return;

            // Both the due time and the period are five seconds, so the first refresh comes five
            // seconds after the load. TimerCallback returns void, which makes this lambda async
            // void, and an exception escaping it would be raised on the thread pool; the catch
            // logs it to the console instead.
            _refreshTimer = new System.Threading.Timer(async _ =>
            {
                try
                {
                    // Timer callbacks run on thread-pool threads. InvokeAsync moves the refresh
                    // and StateHasChanged onto the component's dispatcher, where field changes and
                    // rendering have to happen.
                    await InvokeAsync(async () =>
                    {
                        await RefreshLiveStateAsync();
                        StateHasChanged();
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"ManageOutput auto-refresh error: {ex}");
                }
            },
            null,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Replaces Output, ParentRole and Schedules from a fresh context. AsNoTracking leaves the
        /// loaded objects detached, so edits made through the inputs are never saved by this
        /// context; Save loads a tracked row for that. Clearing Message and ConfirmDelete stops a
        /// pending delete confirmation from carrying over to another output.
        /// </summary>
        private async Task LoadOutputData()
        {
            IsLoading = true;
            Message = string.Empty;
            ConfirmDelete = false;

            await using var db = await DbFactory.CreateDbContextAsync();

            Output = await db.RoleOutputs
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.OutputId == OutputId);

            if (Output != null)
            {
                ParentRole = await db.Roles
                    .AsNoTracking()
                    .FirstOrDefaultAsync(r => r.RoleId == Output.RoleId);

                // Ordering by ScheduleId keeps the card order the same across reloads and timer
                // refreshes.
                Schedules = await db.OutputSchedules
                    .AsNoTracking()
                    .Where(s => s.OutputId == OutputId)
                    .OrderBy(s => s.ScheduleId)
                    .ToListAsync();
            }
            else
            {
                // With no matching row, both are cleared so nothing from a previously shown output
                // remains.
                ParentRole = null;
                Schedules = new List<OutputSchedule>();
            }

            IsLoading = false;
        }

        /// <summary>
        /// Called on each timer tick. It copies only Status and LastStatusWrittenAt onto the
        /// current Output and leaves Name, GpioPin and Type as the inputs hold them, so unsaved
        /// edits survive while status changes made elsewhere still appear. The parent role and the
        /// schedule list are replaced whole, which picks up schedules added, changed or removed
        /// elsewhere.
        /// </summary>
        private async Task RefreshLiveStateAsync()
        {
            // Skips while a load or write is running, or when no output is shown, so a tick never
            // replaces values an operation is using.
            if (IsLoading || IsSaving || IsDeleting || Output == null)
                return;

            await using var db = await DbFactory.CreateDbContextAsync();

            var liveOutput = await db.RoleOutputs
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.OutputId == OutputId);

            // If the row has vanished, the page keeps the last known values rather than switching
            // to the not-found view.
            if (liveOutput is null)
                return;

            Output.Status = liveOutput.Status;
            Output.LastStatusWrittenAt = liveOutput.LastStatusWrittenAt;

            ParentRole = await db.Roles
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.RoleId == liveOutput.RoleId);

            Schedules = await db.OutputSchedules
                .AsNoTracking()
                .Where(s => s.OutputId == OutputId)
                .OrderBy(s => s.ScheduleId)
                .ToListAsync();
        }

        /// <summary>
        /// Checks the name, then loads a tracked copy of the row and copies five fields onto it
        /// from the page copy; SaveChangesAsync writes only the columns whose values changed.
        /// Status and LastStatusWrittenAt come from the page copy, which the refresh timer keeps up
        /// to date.
        /// </summary>
        private async Task Save()
        {
            if (Output == null)
                return;

            // A blank or whitespace-only name stops here with a message and nothing is written.
            // IsSaving has not been set yet, so the buttons stay enabled.
            if (string.IsNullOrWhiteSpace(Output.Name))
            {
                Message = "Name is required.";
                return;
            }

            IsSaving = true;
            Message = string.Empty;

            await using var db = await DbFactory.CreateDbContextAsync();

            var existing = await db.RoleOutputs
                .FirstOrDefaultAsync(o => o.OutputId == Output.OutputId);

            // The row was removed after the page loaded. The busy flag is cleared so the buttons
            // enable again.
            if (existing == null)
            {
                IsSaving = false;
                Message = "Output not found.";
                return;
            }

            existing.Name = Output.Name;
            existing.GpioPin = Output.GpioPin;
            existing.Type = Output.Type;
            existing.Status = Output.Status;
            existing.LastStatusWrittenAt = Output.LastStatusWrittenAt;

            await db.SaveChangesAsync();

            IsSaving = false;
            Message = "Saved successfully.";
        }

        /// <summary>
        /// Writes only Status and the current local time straight to the row, leaving any unsaved
        /// Name, GpioPin or Type edits in the inputs until Save. Example: Status false on screen
        /// gives newStatus true. The row is stored as true with DateTime.Now, and the page copy
        /// then takes both stored values.
        /// </summary>
        private async Task ToggleStatus()
        {
            if (Output == null)
                return;

            // The new value is taken from the page copy before any await, so the flip is relative
            // to what was on screen when clicked.
            var newStatus = !Output.Status;

            IsSaving = true;
            Message = string.Empty;

            await using var db = await DbFactory.CreateDbContextAsync();

            var existing = await db.RoleOutputs
                .FirstOrDefaultAsync(o => o.OutputId == Output.OutputId);

            if (existing == null)
            {
                IsSaving = false;
                Message = "Output not found.";
                return;
            }

            existing.Status = newStatus;
            existing.LastStatusWrittenAt = DateTime.Now;

            await db.SaveChangesAsync();

            Output.Status = existing.Status;
            Output.LastStatusWrittenAt = existing.LastStatusWrittenAt;

            IsSaving = false;
        }

        /// <summary>
        /// Only sets the flag; no data changes until the confirm button runs Delete.
        /// </summary>
        private void AskDelete()
        {
            ConfirmDelete = true;
        }

        /// <summary>
        /// Returns to the single delete button without touching the database.
        /// </summary>
        private void CancelDelete()
        {
            ConfirmDelete = false;
        }

        /// <summary>
        /// Removes the row and opens the parent role page. On success IsDeleting stays true, so the
        /// buttons remain disabled until the navigation replaces this page.
        /// </summary>
        private async Task Delete()
        {
            if (Output == null)
                return;

            IsDeleting = true;

            await using var db = await DbFactory.CreateDbContextAsync();

            var existing = await db.RoleOutputs
                .FirstOrDefaultAsync(o => o.OutputId == Output.OutputId);

            if (existing == null)
            {
                IsDeleting = false;
                Message = "Output not found.";
                return;
            }

            // The role id is read from the stored row, not the page copy, and used for the
            // redirect after removal.
            var roleId = existing.RoleId;

            db.RoleOutputs.Remove(existing);
            await db.SaveChangesAsync();

            Nav.NavigateTo($"/manage-role/{roleId}");
        }

        /// <summary>
        /// Uses the route's OutputId, which matches the loaded output's id.
        /// </summary>
        private void AddSchedule()
        {
            Nav.NavigateTo($"/add-schedule/{OutputId}");
        }

        /// <summary>
        /// With no output loaded, as in the not-found view, there is no role to return to, so it
        /// goes to the role list instead.
        /// </summary>
        private void GoBack()
        {
            if (Output != null)
                Nav.NavigateTo($"/manage-role/{Output.RoleId}");
            else
                Nav.NavigateTo("/all-roles");
        }

        /// <summary>
        /// Window mode shows its start and end times, using "?" for either when blank. For example,
        /// blank times give "Window • ?–?". Interval mode combines the interval, anchor and run
        /// length: IntervalMinutes 120, RunDurationMinutes 15 and a blank anchor give "Interval •
        /// Every 2 hours from ? (15 min)". Any other mode string is returned as stored.
        /// </summary>
        private string BuildScheduleSummary(OutputSchedule schedule)
        {
            if (schedule.ScheduleMode == "Window")
            {
                var start = string.IsNullOrWhiteSpace(schedule.StartTime) ? "?" : schedule.StartTime;
                var end = string.IsNullOrWhiteSpace(schedule.EndTime) ? "?" : schedule.EndTime;
                return $"{schedule.ScheduleMode} • {start}–{end}";
            }

            if (schedule.ScheduleMode == "Interval")
            {
                var every = schedule.IntervalMinutes.HasValue
                    ? FormatInterval(schedule.IntervalMinutes.Value)
                    : "Unknown interval";

                var duration = schedule.RunDurationMinutes.HasValue
                    ? $"{schedule.RunDurationMinutes.Value} min"
                    : "? min";

                var from = string.IsNullOrWhiteSpace(schedule.AnchorStartTime)
                    ? "?"
                    : schedule.AnchorStartTime;

                return $"Interval • Every {every} from {from} ({duration})";
            }

            return schedule.ScheduleMode;
        }

        /// <summary>
        /// Switch arms are tried from top to bottom, so each guarded arm must stay above its plain
        /// fallback. Examples: Yearly with month 3 and day 7 gives "Yearly • 03/07", and OneTime
        /// with a date shows it as yyyy-MM-dd. SelectedWeekdays shows the DaysOfWeek text alone,
        /// with no prefix, and an unknown type is returned unchanged.
        /// </summary>
        private string BuildRecurrenceSummary(OutputSchedule schedule)
        {
            return schedule.RecurrenceType switch
            {
                "OneTime" when schedule.OneTimeDate.HasValue =>
                    $"One time • {schedule.OneTimeDate.Value:yyyy-MM-dd}",

                "OneTime" => "One time",

                "Daily" => "Daily",

                "SelectedWeekdays" when !string.IsNullOrWhiteSpace(schedule.DaysOfWeek) =>
                    schedule.DaysOfWeek,

                "SelectedWeekdays" =>
                    "Selected weekdays",

                "Weekly" when !string.IsNullOrWhiteSpace(schedule.DaysOfWeek) =>
                    $"Weekly • {schedule.DaysOfWeek}",

                "Weekly" => "Weekly",

                "Monthly" when schedule.DayOfMonth.HasValue =>
                    $"Monthly • Day {schedule.DayOfMonth.Value}",

                "Monthly" => "Monthly",

                "Yearly" when schedule.MonthOfYear.HasValue && schedule.DayOfMonth.HasValue =>
                    $"Yearly • {schedule.MonthOfYear.Value:D2}/{schedule.DayOfMonth.Value:D2}",

                "Yearly" => "Yearly",

                _ => schedule.RecurrenceType
            };
        }

        /// <summary>
        /// Whole days are tested first, then whole hours, with plain minutes as the fallback.
        /// Examples: 1440 gives "1 day", 2880 gives "2 days", 120 gives "2 hours" and 90 gives "90
        /// minutes". Zero passes the first test and gives "0 days".
        /// </summary>
        private string FormatInterval(int minutes)
        {
            if (minutes % (24 * 60) == 0)
            {
                var days = minutes / (24 * 60);
                return days == 1 ? "1 day" : $"{days} days";
            }

            if (minutes % 60 == 0)
            {
                var hours = minutes / 60;
                return hours == 1 ? "1 hour" : $"{hours} hours";
            }

            return minutes == 1 ? "1 minute" : $"{minutes} minutes";
        }

        /// <summary>
        /// Each schedule card passes its own ScheduleId here.
        /// </summary>
        private void ManageSchedule(int scheduleId)
        {
            Nav.NavigateTo($"/manage-schedule/{scheduleId}");
        }

        /// <summary>
        /// _disposed is set before the timer is stopped, so a StartRefreshTimer call that resumes
        /// after an awaited load sees the flag and creates no new timer.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _refreshTimer?.Dispose();
        }

        /// <summary>
        /// Private attribute applied to this page at its declaration. Its Mode tells the framework
        /// to run the page interactively on the server, which is what lets the event handlers above
        /// run.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
