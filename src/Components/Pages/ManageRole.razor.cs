/*
 * Renders a page for one role chosen by the route id. On it a user edits the role's name,
 * description and email alert flag, deletes the role after a confirmation step, and switches its
 * outputs on or off or opens them. The markup is built by hand from a few fields: IsLoading, Role,
 * Outputs, Message and the busy flags decide what each render shows. LoadRoleData fills Role and
 * Outputs with untracked copies, and the form bindings edit that copy in memory. SaveRole,
 * DeleteRole and ToggleOutputStatus each query a tracked row through the injected context, write
 * it, and then reload quietly. A five-second timer reloads status and outputs in the background
 * through a separate context, keeps unsaved edits, and is disposed with the component.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ESP32_Controller.Data;
using ESP32_Controller.Models;

namespace ESP32_Controller.Components.Pages
{
    /// <summary>
    /// Needs an authorized user. The int route constraint means a path such as /manage-role/abc
    /// does not match this page, so Id is always a parsed integer.
    /// </summary>
    [Authorize]
    [Route("/manage-role/{id:int}")]
    [InteractiveServerRenderMode]
    public class ManageRole : ComponentBase, IDisposable
    {
        /// <summary>
        /// Attribute name, with no value, placed on every element so that component-scoped CSS
        /// rules match. The literal markup strings below repeat the same name inline, so a change
        /// here must be made in those strings too.
        /// </summary>
        private const string CssScope = "b-hebe5p1lm3";

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        /// <summary>
        /// The page's own context. Non-silent loads, SaveRole, DeleteRole and ToggleOutputStatus
        /// use it, and only the tracked rows those methods query are written back.
        /// </summary>
        [Inject]
        private AppDbContext Db { get; set; } = default!;

        /// <summary>
        /// Supplies short-lived contexts for silent loads, so a background refresh never shares the
        /// page's context with an operation that is still awaiting it.
        /// </summary>
        [Inject]
        private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

        [Parameter]
        public int Id { get; set; }

        /// <summary>
        /// Untracked copy of the role that the inputs edit in place. Once IsLoading is false, null
        /// means no role has this Id and the not-found section is shown.
        /// </summary>
        private Role? Role;
        /// <summary>
        /// Outputs of the current role, sorted by OutputId. It is empty when the role is missing,
        /// and both the table and the card list render from it.
        /// </summary>
        private List<RoleOutput> Outputs = new();

        /// <summary>
        /// Starts true so that the first render, which runs before LoadRoleData finishes, shows the
        /// loading text and does not show the not-found section.
        /// </summary>
        private bool IsLoading = true;
        /// <summary>
        /// IsSaving, IsDeleting and IsTogglingOutput together disable the action buttons and make
        /// the refresh timer skip a tick.
        /// </summary>
        private bool IsSaving = false;
        private bool IsDeleting = false;
        private bool IsTogglingOutput = false;
        /// <summary>
        /// Chooses between the single delete button and the confirm/cancel pair. A non-silent load
        /// resets it to false.
        /// </summary>
        private bool ShowDeleteConfirm = false;

        /// <summary>
        /// Status line under the header. It is shown only when it has non-whitespace text, and most
        /// handlers clear it when they start.
        /// </summary>
        private string Message = string.Empty;

        private System.Threading.Timer? _refreshTimer;

        /// <summary>
        /// Sequence numbers are fixed literals for each source position so the renderer can diff
        /// one render against the next. The two outer divs are always emitted, and their content
        /// follows one of three states: loading, not found, or the full editor.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle takes its text as a ChildContent render fragment, which is built inline
            // here.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Manage Role")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "manage-role-page");
            builder.AddAttribute(5, CssScope);
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "manage-role-card");
            builder.AddAttribute(8, CssScope);

            if (IsLoading)
            {
                // The scope attribute is written directly into this markup string, because
                // AddMarkupContent passes the HTML through as it is.
                builder.AddMarkupContent(9, "<div class=\"loading-text\" b-hebe5p1lm3>Loading role...</div>");
            }
            else if (Role == null)
            {
                RenderNotFound(builder);
            }
            else
            {
                // Header, message, details, actions, table and cards come in this order. The table
                // and the card list show the same Outputs and are both always in the markup.
                RenderHeader(builder, Role);

                if (!string.IsNullOrWhiteSpace(Message))
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "class", "save-message");
                    builder.AddAttribute(12, "role", "status");
                    builder.AddAttribute(13, CssScope);
                    builder.AddContent(14, Message);
                    builder.CloseElement();
                }

                RenderDetails(builder, Role);
                RenderActions(builder);
                RenderOutputsTable(builder);
                RenderOutputCards(builder);
            }

            // Closes the card div opened at 53 and then the page div opened at 50.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shown when no role matches Id. Its only control navigates back to the role list.
        /// </summary>
        private void RenderNotFound(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "not-found-section");
            builder.AddAttribute(2, CssScope);
            builder.AddMarkupContent(3, "<h1 b-hebe5p1lm3>ROLE NOT FOUND</h1>\n");
            builder.AddMarkupContent(4, "<p b-hebe5p1lm3>The requested role could not be found.</p>\n");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "back-btn");
            // Passing this as the receiver makes the component re-render after the handler runs.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(8, CssScope);
            builder.AddContent(9, "BACK TO ALL ROLES");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Breadcrumb, title, subtitle and a back button. Both the breadcrumb link and the button
        /// call GoBack.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder, Role role)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "manage-role-header");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, CssScope);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "breadcrumb");
            builder.AddAttribute(7, CssScope);
            builder.OpenElement(8, "a");
            builder.AddAttribute(9, "href", "/all-roles");
            // Prevents the browser's default action for the anchor, so a click navigates through
            // GoBack and the href does not trigger a second navigation.
            builder.AddEventPreventDefaultAttribute(10, "onclick", true);
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(12, CssScope);
            builder.AddContent(13, "All Roles");
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n<span class=\"sep\" b-hebe5p1lm3>›</span>\n<span b-hebe5p1lm3>Manage</span>");
            builder.CloseElement();

            builder.AddMarkupContent(15, "\n<h1 b-hebe5p1lm3>MANAGE ROLE</h1>\n");
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "subtitle");
            builder.AddAttribute(18, CssScope);
            // If the name is empty or whitespace, a fixed phrase replaces it, for example while
            // the user has cleared the name field.
            builder.AddContent(19, !string.IsNullOrWhiteSpace(role.Name) ? role.Name : "Edit and manage this automation role");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "back-btn");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(24, "aria-label", "Back to all roles");
            builder.AddAttribute(25, CssScope);
            builder.AddContent(26, "BACK TO ALL ROLES");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Form fields bound straight to the Role copy. A change alters only memory until SaveRole
        /// copies the three editable fields to a tracked row.
        /// </summary>
        private void RenderDetails(RenderTreeBuilder builder, Role role)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "details-grid");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "detail-box");
            builder.AddAttribute(5, CssScope);
            builder.AddMarkupContent(6, "<label b-hebe5p1lm3>Role ID</label>\n");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "detail-value");
            builder.AddAttribute(9, CssScope);
            builder.AddContent(10, role.RoleId);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "detail-box");
            builder.AddAttribute(13, CssScope);
            builder.AddMarkupContent(14, "<label for=\"roleName\" b-hebe5p1lm3>Name</label>\n");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "id", "roleName");
            builder.AddAttribute(17, "class", "form-input");
            // Together with the binder and SetUpdatesAttributeName, this repeats what @bind
            // produces: the formatted value goes out, and the onchange event writes the new text
            // back into role.Name.
            builder.AddAttribute(18, "value", BindConverter.FormatValue(role.Name));
            builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder<string>(this, value => role.Name = value, role.Name));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(20, CssScope);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "detail-box");
            builder.AddAttribute(23, CssScope);
            builder.AddMarkupContent(24, "<label b-hebe5p1lm3>Current Status</label>\n");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "detail-value");
            builder.AddAttribute(27, CssScope);
            builder.OpenElement(28, "span");
            // Exact, case-sensitive match. "Online" gets the online class, and any other value,
            // such as "online" or null, gets offline.
            builder.AddAttribute(29, "class", "status-badge " + (role.Status == "Online" ? "online" : "offline"));
            builder.AddAttribute(30, CssScope);
            builder.AddContent(31, role.Status);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "detail-box full-width");
            builder.AddAttribute(34, CssScope);
            builder.AddMarkupContent(35, "<label for=\"roleDescription\" b-hebe5p1lm3>Description</label>\n");
            builder.OpenElement(36, "textarea");
            builder.AddAttribute(37, "id", "roleDescription");
            builder.AddAttribute(38, "class", "form-textarea");
            builder.AddAttribute(39, "value", BindConverter.FormatValue(role.Description));
            builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder<string>(this, value => role.Description = value, role.Description));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(41, CssScope);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "detail-box full-width");
            builder.AddAttribute(44, CssScope);
            builder.OpenElement(45, "label");
            builder.AddAttribute(46, "class", "checkbox-label");
            builder.AddAttribute(47, "for", "roleEmailNotifications");
            builder.AddAttribute(48, CssScope);
            builder.OpenElement(49, "input");
            builder.AddAttribute(50, "id", "roleEmailNotifications");
            builder.AddAttribute(51, "type", "checkbox");
            // Boolean binding on the checked attribute. The change event writes the box state into
            // EmailNotificationsEnabled.
            builder.AddAttribute(52, "checked", BindConverter.FormatValue(role.EmailNotificationsEnabled));
            builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value => role.EmailNotificationsEnabled = value, role.EmailNotificationsEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.AddAttribute(54, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(55, "\nEnable email alerts when this role goes online or offline\n");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n<div class=\"field-hint\" b-hebe5p1lm3>\nAlerts will be sent to the mailbox configured under Email Settings → Test / Notification Mailbox.\n</div>");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Save button plus a two-step delete. Every button here is disabled while a save, delete
        /// or toggle is in progress.
        /// </summary>
        private void RenderActions(RenderTreeBuilder builder)
        {
            // One flag for all three operations, so that a save cannot start while a delete or
            // toggle is still awaiting the database.
            bool busy = IsSaving || IsDeleting || IsTogglingOutput;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "action-row");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "save-btn");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRole));
            builder.AddAttribute(7, "disabled", busy);
            builder.AddAttribute(8, "aria-disabled", busy);
            builder.AddAttribute(9, CssScope);
            builder.AddContent(10, IsSaving ? "SAVING..." : "SAVE CHANGES");
            builder.CloseElement();

            // The first click only reveals the confirm and cancel buttons. DeleteRole runs only
            // from the confirm button.
            if (!ShowDeleteConfirm)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "class", "delete-btn");
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeleteConfirmation));
                builder.AddAttribute(14, "disabled", busy);
                builder.AddAttribute(15, CssScope);
                builder.AddMarkupContent(16, "\nDELETE ROLE\n");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "type", "button");
                builder.AddAttribute(19, "class", "delete-confirm-btn");
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteRole));
                builder.AddAttribute(21, "disabled", busy);
                builder.AddAttribute(22, "aria-label", "Confirm delete role");
                builder.AddAttribute(23, CssScope);
                builder.AddContent(24, IsDeleting ? "DELETING..." : "CONFIRM DELETE");
                builder.CloseElement();

                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "class", "delete-cancel-btn");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                builder.AddAttribute(29, "disabled", busy);
                builder.AddAttribute(30, CssScope);
                builder.AddMarkupContent(31, "\nCANCEL\n");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Section header with an add button, then a table with one row per output, or a single
        /// full-width row when there are none.
        /// </summary>
        private void RenderOutputsTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "outputs-section");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "outputs-header");
            builder.AddAttribute(5, CssScope);
            builder.AddMarkupContent(6, "<div b-hebe5p1lm3><h2 b-hebe5p1lm3>OUTPUTS</h2>\n<p b-hebe5p1lm3>View and manage outputs assigned to this role</p></div>\n");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "top-action-btn");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewOutput));
            builder.AddAttribute(11, "aria-label", "Add new output");
            builder.AddAttribute(12, CssScope);
            builder.AddMarkupContent(13, "\nADD NEW OUTPUT\n");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "table-wrapper desktop-table");
            builder.AddAttribute(16, CssScope);
            builder.OpenElement(17, "table");
            builder.AddAttribute(18, "class", "roles-table");
            builder.AddAttribute(19, CssScope);
            // Six header columns. The colspan of 6 in the empty row must stay equal to this count.
            builder.AddMarkupContent(20, "<thead b-hebe5p1lm3><tr b-hebe5p1lm3><th b-hebe5p1lm3>Output ID</th>\n<th b-hebe5p1lm3>Name</th>\n<th b-hebe5p1lm3>GPIO Pin</th>\n<th b-hebe5p1lm3>Type</th>\n<th b-hebe5p1lm3>Status</th>\n<th b-hebe5p1lm3>Manage</th></tr></thead>\n");
            builder.OpenElement(21, "tbody");
            builder.AddAttribute(22, CssScope);

            // Empty list: shows a placeholder and a second add button in place of rows.
            if (Outputs.Count == 0)
            {
                builder.OpenElement(23, "tr");
                builder.AddAttribute(24, CssScope);
                builder.OpenElement(25, "td");
                builder.AddAttribute(26, "colspan", "6");
                builder.AddAttribute(27, "class", "empty-cell");
                builder.AddAttribute(28, CssScope);
                builder.AddMarkupContent(29, "<div b-hebe5p1lm3>No outputs added yet.</div>\n");
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "style", "margin-top:10px;");
                builder.AddAttribute(32, CssScope);
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "type", "button");
                builder.AddAttribute(35, "class", "top-action-btn");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewOutput));
                builder.AddAttribute(37, CssScope);
                builder.AddContent(38, "ADD FIRST OUTPUT");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                foreach (var output in Outputs)
                {
                    RenderOutputRow(builder, output);
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// One table row. The toggle and manage buttons capture this output's id. Each foreach
        /// iteration has its own variable, so every lambda refers to its own row.
        /// </summary>
        private void RenderOutputRow(RenderTreeBuilder builder, RoleOutput output)
        {
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, CssScope);

            builder.OpenElement(2, "td");
            builder.AddAttribute(3, CssScope);
            builder.AddContent(4, output.OutputId);
            builder.CloseElement();

            builder.OpenElement(5, "td");
            builder.AddAttribute(6, CssScope);
            builder.AddContent(7, output.Name);
            builder.CloseElement();

            builder.OpenElement(8, "td");
            builder.AddAttribute(9, CssScope);
            builder.AddContent(10, output.GpioPin);
            builder.CloseElement();

            builder.OpenElement(11, "td");
            builder.AddAttribute(12, CssScope);
            builder.AddContent(13, output.Type);
            builder.CloseElement();

            builder.OpenElement(14, "td");
            builder.AddAttribute(15, CssScope);
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "toggle-status-btn " + (output.Status ? "status-on" : "status-off"));
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOutputStatus(output.OutputId)));
            // Only the toggle flag disables these buttons, so all output toggles stay locked until
            // the current one has finished and reloaded.
            builder.AddAttribute(20, "disabled", IsTogglingOutput);
            builder.AddAttribute(21, CssScope);
            builder.AddContent(22, output.Status ? "ON" : "OFF");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "td");
            builder.AddAttribute(24, CssScope);
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "manage-btn");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageOutput(output.OutputId)));
            builder.AddAttribute(29, CssScope);
            builder.AddMarkupContent(30, "\nMANAGE\n");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Card version of the same Outputs list. Its placeholder for an empty list has no add
        /// button.
        /// </summary>
        private void RenderOutputCards(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mobile-cards");
            builder.AddAttribute(2, CssScope);

            if (Outputs.Count == 0)
            {
                builder.AddMarkupContent(3, "<div class=\"output-card empty-card\" b-hebe5p1lm3>No outputs added yet.</div>");
            }
            else
            {
                foreach (var output in Outputs)
                {
                    RenderOutputCard(builder, output);
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// One card: id, name and the status toggle on top, a GPIO/type grid below, and a manage
        /// button.
        /// </summary>
        private void RenderOutputCard(RenderTreeBuilder builder, RoleOutput output)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "output-card");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "output-card-top");
            builder.AddAttribute(5, CssScope);
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, CssScope);
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "mobile-output-id");
            builder.AddAttribute(10, CssScope);
            builder.AddContent(11, "Output ID: ");
            builder.AddContent(12, output.OutputId);
            builder.CloseElement();
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "mobile-output-name");
            builder.AddAttribute(15, CssScope);
            builder.AddContent(16, output.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "toggle-status-btn " + (output.Status ? "status-on" : "status-off"));
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOutputStatus(output.OutputId)));
            builder.AddAttribute(21, "disabled", IsTogglingOutput);
            builder.AddAttribute(22, CssScope);
            builder.AddContent(23, output.Status ? "ON" : "OFF");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "mobile-grid");
            builder.AddAttribute(26, CssScope);
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "mobile-item");
            builder.AddAttribute(29, CssScope);
            builder.AddMarkupContent(30, "<span class=\"mobile-label\" b-hebe5p1lm3>GPIO</span>\n");
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "mobile-value");
            builder.AddAttribute(33, CssScope);
            builder.AddContent(34, output.GpioPin);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "mobile-item");
            builder.AddAttribute(37, CssScope);
            builder.AddMarkupContent(38, "<span class=\"mobile-label\" b-hebe5p1lm3>Type</span>\n");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "mobile-value");
            builder.AddAttribute(41, CssScope);
            builder.AddContent(42, output.Type);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "manage-btn full-width-btn");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ManageOutput(output.OutputId)));
            builder.AddAttribute(46, CssScope);
            builder.AddMarkupContent(47, "\nMANAGE OUTPUT\n");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The timer is started before the first load. On first render Blazor then also calls
        /// OnParametersSetAsync, which runs LoadRoleData a second time.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            StartRefreshTimer();
            await LoadRoleData();
        }

        protected override async Task OnParametersSetAsync()
        {
            // Runs again when the route Id changes while the component stays on screen. It is a
            // non-silent load, so the message and the delete prompt are reset for the new role.
            await LoadRoleData();
        }

        /// <summary>
        /// Creates the background refresh timer and disposes any earlier one first, so repeated
        /// calls leave only one timer running.
        /// </summary>
        private void StartRefreshTimer()
        {
            _refreshTimer?.Dispose();

            // System.Threading.Timer runs the callback on a thread-pool thread: first after 5
            // seconds, then every 5 seconds, until it is disposed.
            _refreshTimer = new System.Threading.Timer(async _ =>
            {
                // Skips the tick while a load or an operation is pending, so the refresh does not
                // replace Role or Outputs in the middle of one.
                if (IsLoading || IsSaving || IsDeleting || IsTogglingOutput)
                    return;

                try
                {
                    // InvokeAsync runs the reload on the component's dispatcher, so field changes
                    // and the render happen where Blazor expects them.
                    await InvokeAsync(async () =>
                    {
                        // Silent load: the loading text, message and delete confirmation stay as
                        // they are, so the page does not flash or lose an open confirm prompt
                        // every 5 seconds. The reloaded Role takes back the unsaved edits to name,
                        // description and the alert checkbox, so only status and outputs refresh.
                        var edited = Role;
                        await LoadRoleData(true);
                        if (edited != null && Role != null)
                        {
                            Role.Name = edited.Name;
                            Role.Description = edited.Description;
                            Role.EmailNotificationsEnabled = edited.EmailNotificationsEnabled;
                        }
                        // A timer tick is not a UI event, so the page re-renders only through this
                        // explicit call.
                        StateHasChanged();
                    });
                }
                catch
                {
                    // Ignore background refresh errors
                }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Loads the role and its outputs by Id with no tracking. The results are detached copies
        /// used only for display and editing. Saves always re-query a tracked entity. When silent
        /// is false, the loading flag is set and the message and delete prompt are cleared. A
        /// silent load reads through a context of its own, since the refresh timer can run one
        /// while a save, delete or toggle awaits the page's context.
        /// </summary>
        private async Task LoadRoleData(bool silent = false)
        {
            if (!silent)
            {
                IsLoading = true;
                Message = string.Empty;
                ShowDeleteConfirm = false;
            }

            // Only the context created here is disposed at the end of the method; await using does
            // nothing with null. For a non-silent load the injected context is used and stays
            // open.
            await using var silentDb = silent ? await DbFactory.CreateDbContextAsync() : null;
            var db = silentDb ?? Db;

            // Matches on RoleId only. If no row matches, Role becomes null, and the branch below
            // empties Outputs so that an earlier role's outputs are not shown.
            Role = await db.Roles
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.RoleId == Id);

            if (Role != null)
            {
                // Sorted by OutputId so that rows keep a stable order across the five-second
                // refreshes.
                Outputs = await db.RoleOutputs
                    .AsNoTracking()
                    .Where(o => o.RoleId == Id)
                    .OrderBy(o => o.OutputId)
                    .ToListAsync();
            }
            else
            {
                Outputs = new List<RoleOutput>();
            }

            // IsLoading is reset only when this call set it, so a silent load never changes the
            // loading state.
            if (!silent)
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Checks the name and then copies the edited fields onto a freshly queried tracked role.
        /// It saves, reloads quietly and reports the outcome in Message.
        /// </summary>
        private async Task SaveRole()
        {
            if (Role == null)
                return;

            // A name of only whitespace, such as "   ", is rejected here, before any busy flag is
            // set or any database call is made.
            if (string.IsNullOrWhiteSpace(Role.Name))
            {
                Message = "Role name is required.";
                return;
            }

            IsSaving = true;
            Message = string.Empty;

            try
            {
                // Queries a tracked entity by the copy's RoleId, because Role itself is untracked,
                // and edits to it would not be saved.
                var roleToUpdate = await Db.Roles
                    .FirstOrDefaultAsync(r => r.RoleId == Role.RoleId);

                if (roleToUpdate == null)
                {
                    // The row was deleted after the page loaded. The finally block still clears
                    // IsSaving on this early return.
                    Message = "Role not found.";
                    return;
                }

                roleToUpdate.Name = Role.Name;
                roleToUpdate.Description = Role.Description;
                roleToUpdate.EmailNotificationsEnabled = Role.EmailNotificationsEnabled;

                // Reset alert state when emails are turned off.
                if (!Role.EmailNotificationsEnabled)
                {
                    // Sets the stored alert status to an empty string whenever the checkbox is
                    // saved unchecked. Saving it checked leaves that status as it is.
                    roleToUpdate.LastEmailAlertStatus = string.Empty;
                }

                await Db.SaveChangesAsync();

                // The reload comes before the success message. A silent load does not touch
                // Message, so the text stays shown.
                await LoadRoleData(true);
                Message = "Role updated successfully.";
            }
            finally
            {
                // Runs on success, on the not-found return and on an exception, so the buttons are
                // always enabled again.
                IsSaving = false;
            }
        }

        /// <summary>
        /// Only shows the confirm/cancel pair. Nothing is deleted until DeleteRole runs.
        /// </summary>
        private void ShowDeleteConfirmation()
        {
            Message = string.Empty;
            ShowDeleteConfirm = true;
        }

        private void CancelDelete()
        {
            ShowDeleteConfirm = false;
            Message = string.Empty;
        }

        /// <summary>
        /// Removes the role through a tracked query, then always navigates to the role list,
        /// whether or not the row still existed.
        /// </summary>
        private async Task DeleteRole()
        {
            if (Role is null)
                return;

            IsDeleting = true;
            Message = string.Empty;

            var roleToDelete = await Db.Roles
                .FirstOrDefaultAsync(r => r.RoleId == Role.RoleId);

            // If another session already removed the row, nothing is written and the method goes
            // on to navigate.
            if (roleToDelete != null)
            {
                Db.Roles.Remove(roleToDelete);
                await Db.SaveChangesAsync();
            }

            IsDeleting = false;
            Nav.NavigateTo("/all-roles");
        }

        /// <summary>
        /// Flips one output's stored status, stamps the write time, saves, and refreshes the list
        /// quietly.
        /// </summary>
        private async Task ToggleOutputStatus(int outputId)
        {
            IsTogglingOutput = true;
            Message = string.Empty;

            // Searches by OutputId alone across all outputs. The id comes from a button rendered
            // for one of this role's outputs.
            var output = await Db.RoleOutputs
                .FirstOrDefaultAsync(o => o.OutputId == outputId);

            if (output != null)
            {
                // The page's context keeps the row it tracked on an earlier toggle, so the stored
                // value is read again before it is flipped.
                await Db.Entry(output).ReloadAsync();
                output.Status = !output.Status;
                // Local server time, not UTC.
                output.LastStatusWrittenAt = DateTime.Now;
                await Db.SaveChangesAsync();
            }

            // The silent reload brings the new ON/OFF state into Outputs before the toggle buttons
            // are enabled again.
            await LoadRoleData(true);
            IsTogglingOutput = false;
        }

        private void AddNewOutput()
        {
            // Passes this role's Id in the route so that the new output page knows which role it
            // belongs to.
            Nav.NavigateTo($"/add-output/{Id}");
        }

        private void ManageOutput(int outputId)
        {
            Nav.NavigateTo($"/manage-output/{outputId}");
        }

        private void GoBack()
        {
            Nav.NavigateTo("/all-roles");
        }

        /// <summary>
        /// Blazor calls this when the component is removed. Disposing the timer stops further ticks
        /// from reloading a page that is no longer shown.
        /// </summary>
        public void Dispose()
        {
            _refreshTimer?.Dispose();
        }

        /// <summary>
        /// Render-mode attribute whose Mode is interactive server rendering, the mode the event
        /// handlers and the timer-driven re-renders on this page work in.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
