/*
 * Renders a page that lists application users from the database in a searchable, sortable table,
 * with a matching set of cards for mobile layouts. It also offers navigation to add or edit users
 * and a two-step delete. On initialization it first reads the signed-in user's name and numeric id
 * from the cascaded authentication state. It then loads every user through a fresh DbContext and
 * flags each row as the current user, the protected admin, and deletable or not. Rendering reads
 * shared fields (Users, SearchText, SortColumn, SortAscending, PendingDeleteUserId, Message),
 * event handlers change them, and the component re-renders. A delete first records a pending id,
 * then re-checks the stored row before removing it and reloading the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace ESP32_Controller.Components.Pages
{
    /// <summary>
    /// Any authenticated user may reach this route; no role or policy is named, so every signed-in
    /// account can view, edit and delete users here.
    /// </summary>
    [Authorize]
    [Route("/settings/user-management")]
    [UserManagement.InteractiveServerRenderMode]
    public class UserManagement : ComponentBase
    {
        /// <summary>
        /// Compared with OrdinalIgnoreCase both when flagging rows and when confirming a delete, so
        /// "Admin" or "ADMIN" is protected as well.
        /// </summary>
        private const string ProtectedAdminUsername = "admin";
        /// <summary>
        /// Added to every element this component emits so that scoped CSS selectors match them; the
        /// same token is also written literally inside each markup string below, and the two must
        /// change together.
        /// </summary>
        private const string ScopeAttribute = "b-ccxokeoq2s";

        /// <summary>
        /// Static breadcrumb and heading markup, emitted as one raw block so the renderer does not
        /// diff its pieces.
        /// </summary>
        private const string HeaderMarkup =
            "<div b-ccxokeoq2s><div class=\"breadcrumb\" b-ccxokeoq2s><a href=\"/\" b-ccxokeoq2s>Home</a> " +
            "<span class=\"sep\" b-ccxokeoq2s>›</span> " +
            "<a href=\"/settings\" b-ccxokeoq2s>Settings</a> " +
            "<span class=\"sep\" b-ccxokeoq2s>›</span> " +
            "<span b-ccxokeoq2s>User Management</span></div> " +
            "<h1 b-ccxokeoq2s>User Management</h1> " +
            "<p class=\"subtitle\" b-ccxokeoq2s>View and manage application users. All users are administrators in this version.</p></div> ";

        /// <summary>
        /// Drives both the header cells and the SortBy keys; each Column string must match a case
        /// in the FilteredUsers switch, or clicking that header falls back to ascending Username
        /// order.
        /// </summary>
        private static readonly (string Column, string Label)[] SortableColumns =
        {
            ("UserId", "User ID"),
            ("Username", "Username"),
            ("Email", "Email"),
            ("Role", "Role"),
            ("IsActive", "Status"),
            ("CreatedAt", "Created")
        };

        /// <summary>
        /// Replaced as a whole on every load, never edited in place; an empty list after a failed
        /// load makes the table show "No users found."
        /// </summary>
        private List<UserRow> Users = new();
        /// <summary>
        /// Starts true so the first render, before OnInitializedAsync finishes, shows the loading
        /// row rather than an empty list.
        /// </summary>
        private bool IsLoading = true;
        /// <summary>
        /// Single status line shown under the header; LoadUsersAsync resets it to null, so a
        /// message meant to survive a reload must be set after that call.
        /// </summary>
        private string? Message;
        private string SearchText = string.Empty;
        /// <summary>
        /// Default sort is Username ascending, which matches the order LoadUsersAsync already
        /// fetches in.
        /// </summary>
        private string SortColumn = "Username";
        private bool SortAscending = true;
        private string CurrentUsername = string.Empty;
        /// <summary>
        /// Stays null when the identity has no NameIdentifier claim or its value is not an integer;
        /// then no row is marked as the current user.
        /// </summary>
        private int? CurrentUserId;
        /// <summary>
        /// Only one row can be pending at a time; starting a delete on another row moves the
        /// confirm buttons to that row.
        /// </summary>
        private int? PendingDeleteUserId = null;
        private string PendingDeleteUsername = string.Empty;

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private IDbContextFactory<Data.AppDbContext> DbFactory { get; set; } = default!;

        /// <summary>
        /// May be null when no authentication state is cascaded; LoadCurrentUserAsync then leaves
        /// the current user unset.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        /// <summary>
        /// Recomputed on every read: filter by search text, then sort, then copy to a list so the
        /// caller's Any() and foreach do not run the query twice.
        /// </summary>
        private IEnumerable<UserRow> FilteredUsers
        {
            get
            {
                IEnumerable<UserRow> query = Users;

                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // Trimmed so leading or trailing spaces typed in the box do not stop matches;
                    // a box of only whitespace skips filtering entirely.
                    var search = SearchText.Trim();
                    // Text fields match case-insensitively; the id matches as a substring, so
                    // searching "12" keeps users 12, 112 and 120 as well as any username or email
                    // containing "12".
                    query = query.Where(x =>
                        x.Username.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.Email.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.Role.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        x.UserId.ToString().Contains(search));
                }

                // An unknown SortColumn ignores SortAscending and always sorts by Username
                // ascending.
                query = SortColumn switch
                {
                    "UserId" => SortAscending ? query.OrderBy(x => x.UserId) : query.OrderByDescending(x => x.UserId),
                    "Username" => SortAscending ? query.OrderBy(x => x.Username) : query.OrderByDescending(x => x.Username),
                    "Email" => SortAscending ? query.OrderBy(x => x.Email) : query.OrderByDescending(x => x.Email),
                    "Role" => SortAscending ? query.OrderBy(x => x.Role) : query.OrderByDescending(x => x.Role),
                    "IsActive" => SortAscending ? query.OrderBy(x => x.IsActive) : query.OrderByDescending(x => x.IsActive),
                    "CreatedAt" => SortAscending ? query.OrderBy(x => x.CreatedAt) : query.OrderByDescending(x => x.CreatedAt),
                    _ => query.OrderBy(x => x.Username)
                };

                // Materialized here so the result reflects the fields at render time and is not
                // re-evaluated lazily later.
                return query.ToList();
            }
        }

        /// <summary>
        /// Sequence numbers are fixed per source position so the renderer can diff consecutive
        /// renders; inserting an element means renumbering the ones after it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The page title is passed as a child fragment so the PageTitle component can render
            // it into the document head.
            builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, "User Management")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "user-management-page");
            builder.AddAttribute(5, ScopeAttribute);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "user-management-card");
            builder.AddAttribute(8, ScopeAttribute);

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "header");
            builder.AddAttribute(11, ScopeAttribute);
            builder.AddMarkupContent(12, HeaderMarkup);
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "top-action-btn");
            // Created with this component as receiver, so the component re-renders after the
            // handler runs.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToAddUser));
            builder.AddAttribute(16, ScopeAttribute);
            builder.AddContent(17, "Add New User");
            builder.CloseElement();
            builder.CloseElement();

            // The message block is omitted entirely when Message is null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "message");
                builder.AddAttribute(20, ScopeAttribute);
                builder.AddContent(21, Message);
                builder.CloseElement();
            }

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "toolbar");
            builder.AddAttribute(24, ScopeAttribute);
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "class", "search-box");
            builder.AddAttribute(27, "placeholder", "Search by username or email...");
            // Two-way binding: the value is formatted from SearchText, and each input event writes
            // back into SearchText, which re-filters the lists on the next render.
            builder.AddAttribute(28, "value", BindConverter.FormatValue(SearchText));
            builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, value => SearchText = value, SearchText));
            // Marks "value" as updated by the oninput event, so the diff treats the browser's
            // current text as already applied and does not reset the caret while typing.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(30, ScopeAttribute);
            builder.CloseElement();
            builder.AddMarkupContent(31, " ");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "back-btn");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBackToSettings));
            builder.AddAttribute(35, ScopeAttribute);
            builder.AddContent(36, "Back to Settings");
            builder.CloseElement();
            builder.CloseElement();

            // Each list is rendered inside its own region so its helper method can number
            // sequences from 0 without clashing with the numbers used here.
            builder.OpenRegion(37);
            RenderDesktopList(builder);
            builder.CloseRegion();

            builder.OpenRegion(38);
            RenderMobileCards(builder);
            builder.CloseRegion();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the wide table; RenderMobileCards builds the same rows as cards, and both are
        /// always emitted, so which one is visible depends on the page's CSS.
        /// </summary>
        private void RenderDesktopList(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "desktop-user-list");
            builder.AddAttribute(2, ScopeAttribute);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "table-wrapper");
            builder.AddAttribute(5, ScopeAttribute);

            builder.OpenElement(6, "table");
            builder.AddAttribute(7, "class", "users-table");
            builder.AddAttribute(8, ScopeAttribute);

            builder.OpenElement(9, "thead");
            builder.AddAttribute(10, ScopeAttribute);
            builder.OpenElement(11, "tr");
            builder.AddAttribute(12, ScopeAttribute);

            // Deconstructed per iteration, so each header's click lambda captures its own column
            // name.
            foreach (var (column, label) in SortableColumns)
            {
                builder.OpenElement(13, "th");
                // Clicking a header toggles or changes the sort; the resulting render redraws both
                // the table and the cards.
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(column)));
                builder.AddAttribute(15, ScopeAttribute);
                builder.AddContent(16, label + " ");
                builder.AddContent(17, SortIndicator(column));
                builder.CloseElement();
            }

            builder.AddMarkupContent(18, "<th b-ccxokeoq2s>Manage</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(19, "tbody");
            builder.AddAttribute(20, ScopeAttribute);

            // Read before checking IsLoading so the same filtered list is used for both the empty
            // check and the row loop.
            var users = FilteredUsers;

            if (IsLoading)
            {
                // colspan 7 spans the six sortable columns plus the Manage column.
                builder.AddMarkupContent(21, "<tr b-ccxokeoq2s><td colspan=\"7\" class=\"empty-cell\" b-ccxokeoq2s>Loading users...</td></tr>");
            }
            else if (!users.Any())
            {
                builder.AddMarkupContent(22, "<tr b-ccxokeoq2s><td colspan=\"7\" class=\"empty-cell\" b-ccxokeoq2s>No users found.</td></tr>");
            }
            else
            {
                // Each iteration gets its own user variable, so the Edit and Delete lambdas for a
                // row act on that row and not on the last one in the list.
                foreach (var user in users)
                {
                    builder.OpenElement(23, "tr");
                    builder.AddAttribute(24, ScopeAttribute);

                    builder.OpenElement(25, "td");
                    builder.AddAttribute(26, ScopeAttribute);
                    builder.AddContent(27, user.UserId);
                    builder.CloseElement();

                    builder.OpenElement(28, "td");
                    builder.AddAttribute(29, ScopeAttribute);
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "user-name");
                    builder.AddAttribute(32, ScopeAttribute);
                    builder.AddContent(33, user.Username);
                    builder.CloseElement();
                    // Protected admin wins over current user, so signing in as the admin shows
                    // only the admin hint.
                    if (user.IsProtectedAdmin)
                    {
                        builder.AddMarkupContent(34, "<div class=\"user-hint\" b-ccxokeoq2s>Default protected admin</div>");
                    }
                    else if (user.IsCurrentUser)
                    {
                        builder.AddMarkupContent(35, "<div class=\"user-hint\" b-ccxokeoq2s>Currently signed in</div>");
                    }
                    builder.CloseElement();

                    builder.OpenElement(36, "td");
                    builder.AddAttribute(37, ScopeAttribute);
                    builder.AddContent(38, user.Email);
                    builder.CloseElement();

                    builder.OpenElement(39, "td");
                    builder.AddAttribute(40, ScopeAttribute);
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "role-badge");
                    builder.AddAttribute(43, ScopeAttribute);
                    builder.AddContent(44, user.Role);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(45, "td");
                    builder.AddAttribute(46, ScopeAttribute);
                    builder.OpenElement(47, "span");
                    // The extra class name is "active" or "inactive", so styling follows IsActive.
                    builder.AddAttribute(48, "class", "status-badge " + (user.IsActive ? "active" : "inactive"));
                    builder.AddAttribute(49, ScopeAttribute);
                    builder.AddContent(50, user.IsActive ? "Active" : "Inactive");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(51, "td");
                    builder.AddAttribute(52, ScopeAttribute);
                    // Shows the preformatted local-time string, while sorting still uses the raw
                    // CreatedAt value.
                    builder.AddContent(53, user.CreatedAtText);
                    builder.CloseElement();

                    builder.OpenElement(54, "td");
                    builder.AddAttribute(55, ScopeAttribute);
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", "action-row");
                    builder.AddAttribute(58, ScopeAttribute);

                    builder.OpenElement(59, "button");
                    builder.AddAttribute(60, "class", "manage-btn");
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUser(user.UserId)));
                    builder.AddAttribute(62, ScopeAttribute);
                    builder.AddContent(63, "Edit");
                    builder.CloseElement();

                    // Only the row whose id matches the pending delete shows Confirm and Cancel;
                    // every other row keeps its normal Delete button.
                    if (PendingDeleteUserId == user.UserId)
                    {
                        builder.OpenElement(64, "button");
                        builder.AddAttribute(65, "class", "confirm-delete-btn");
                        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteUserAsync));
                        builder.AddAttribute(67, ScopeAttribute);
                        builder.AddContent(68, "Confirm Delete");
                        builder.CloseElement();

                        builder.OpenElement(69, "button");
                        builder.AddAttribute(70, "class", "cancel-delete-btn");
                        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                        builder.AddAttribute(72, ScopeAttribute);
                        builder.AddContent(73, "Cancel");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(74, "button");
                        builder.AddAttribute(75, "class", "delete-btn");
                        // A false value drops the disabled attribute from the output, so only rows
                        // that cannot be deleted render a disabled button.
                        builder.AddAttribute(76, "disabled", !user.CanDelete);
                        // Doubles as a tooltip: the reason why deletion is blocked, or "Delete
                        // this user" when it is allowed.
                        builder.AddAttribute(77, "title", user.DeleteBlockedReason);
                        // The whole row object is passed so PromptDeleteUser can read its
                        // CanDelete flag and reason without another lookup.
                        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PromptDeleteUser(user)));
                        builder.AddAttribute(79, ScopeAttribute);
                        builder.AddContent(80, "Delete");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Mirrors RenderDesktopList row for row, with the same loading, empty and pending-delete
        /// branches, so a change to one layout usually needs the same change in the other.
        /// </summary>
        private void RenderMobileCards(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mobile-cards");
            builder.AddAttribute(2, ScopeAttribute);

            // Evaluated again here, so the mobile cards reflect the same filter and sort as the
            // table for this render.
            var users = FilteredUsers;

            if (IsLoading)
            {
                builder.AddMarkupContent(3, "<div class=\"user-mobile-card empty-card\" b-ccxokeoq2s>Loading users...</div>");
            }
            else if (!users.Any())
            {
                builder.AddMarkupContent(4, "<div class=\"user-mobile-card empty-card\" b-ccxokeoq2s>No users found.</div>");
            }
            else
            {
                foreach (var user in users)
                {
                    builder.OpenElement(5, "div");
                    builder.AddAttribute(6, "class", "user-mobile-card");
                    builder.AddAttribute(7, ScopeAttribute);

                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "user-mobile-top");
                    builder.AddAttribute(10, ScopeAttribute);

                    builder.OpenElement(11, "div");
                    builder.AddAttribute(12, ScopeAttribute);

                    builder.OpenElement(13, "div");
                    builder.AddAttribute(14, "class", "mobile-user-id");
                    builder.AddAttribute(15, ScopeAttribute);
                    builder.AddContent(16, "User ID: ");
                    builder.AddContent(17, user.UserId);
                    builder.CloseElement();

                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "class", "mobile-user-name");
                    builder.AddAttribute(20, ScopeAttribute);
                    builder.AddContent(21, user.Username);
                    builder.CloseElement();

                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "mobile-user-email");
                    builder.AddAttribute(24, ScopeAttribute);
                    builder.AddContent(25, user.Email);
                    builder.CloseElement();

                    // Same precedence as the table: the admin note replaces the signed-in note.
                    if (user.IsProtectedAdmin)
                    {
                        builder.AddMarkupContent(26, "<div class=\"mobile-user-note\" b-ccxokeoq2s>Default protected admin</div>");
                    }
                    else if (user.IsCurrentUser)
                    {
                        builder.AddMarkupContent(27, "<div class=\"mobile-user-note\" b-ccxokeoq2s>Currently signed in</div>");
                    }
                    builder.CloseElement();

                    builder.AddMarkupContent(28, " ");
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "status-badge " + (user.IsActive ? "active" : "inactive"));
                    builder.AddAttribute(31, ScopeAttribute);
                    builder.AddContent(32, user.IsActive ? "Active" : "Inactive");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "mobile-user-grid");
                    builder.AddAttribute(35, ScopeAttribute);

                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "mobile-item");
                    builder.AddAttribute(38, ScopeAttribute);
                    builder.AddMarkupContent(39, "<span class=\"mobile-label\" b-ccxokeoq2s>Role</span> ");
                    builder.OpenElement(40, "span");
                    builder.AddAttribute(41, "class", "mobile-value");
                    builder.AddAttribute(42, ScopeAttribute);
                    builder.AddContent(43, user.Role);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "mobile-item");
                    builder.AddAttribute(46, ScopeAttribute);
                    builder.AddMarkupContent(47, "<span class=\"mobile-label\" b-ccxokeoq2s>Created</span> ");
                    builder.OpenElement(48, "span");
                    builder.AddAttribute(49, "class", "mobile-value");
                    builder.AddAttribute(50, ScopeAttribute);
                    builder.AddContent(51, user.CreatedAtText);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "mobile-action-row");
                    builder.AddAttribute(54, ScopeAttribute);

                    builder.OpenElement(55, "button");
                    builder.AddAttribute(56, "class", "manage-btn full-width-btn");
                    builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUser(user.UserId)));
                    builder.AddAttribute(58, ScopeAttribute);
                    builder.AddContent(59, "Edit User");
                    builder.CloseElement();

                    // Shares PendingDeleteUserId with the table, so confirming from either layout
                    // acts on the same pending user.
                    if (PendingDeleteUserId == user.UserId)
                    {
                        builder.OpenElement(60, "button");
                        builder.AddAttribute(61, "class", "confirm-delete-btn full-width-btn");
                        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteUserAsync));
                        builder.AddAttribute(63, ScopeAttribute);
                        builder.AddContent(64, "Confirm Delete");
                        builder.CloseElement();

                        builder.OpenElement(65, "button");
                        builder.AddAttribute(66, "class", "cancel-delete-btn full-width-btn");
                        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
                        builder.AddAttribute(68, ScopeAttribute);
                        builder.AddContent(69, "Cancel");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(70, "button");
                        builder.AddAttribute(71, "class", "delete-btn full-width-btn");
                        builder.AddAttribute(72, "disabled", !user.CanDelete);
                        builder.AddAttribute(73, "title", user.DeleteBlockedReason);
                        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PromptDeleteUser(user)));
                        builder.AddAttribute(75, ScopeAttribute);
                        builder.AddContent(76, "Delete User");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Order matters: the current user id must be known before LoadUsersAsync computes
        /// IsCurrentUser and CanDelete for each row.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadCurrentUserAsync();
            await LoadUsersAsync();
        }

        private async Task LoadCurrentUserAsync()
        {
            if (AuthenticationStateTask is null)
                return;

            // Awaiting the cascaded task yields the principal for the current connection.
            var authState = await AuthenticationStateTask;
            var user = authState.User;

            // Anonymous or missing identities leave CurrentUsername empty and CurrentUserId null.
            if (user.Identity?.IsAuthenticated != true)
                return;

            CurrentUsername = user.Identity.Name ?? string.Empty;

            // Only a NameIdentifier claim that parses as an int sets CurrentUserId; "7" gives 7,
            // while a missing or non-numeric value leaves it null.
            var idText = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

            if (int.TryParse(idText, out var userId))
            {
                CurrentUserId = userId;
            }
        }

        /// <summary>
        /// Reused after every delete attempt as well as at start-up; it clears Message first, so
        /// callers that want to report something set Message afterwards.
        /// </summary>
        private async Task LoadUsersAsync()
        {
            IsLoading = true;
            Message = null;

            try
            {
                // A short-lived context per load, disposed at the end of the block, so no tracked
                // state carries over between loads or deletes.
                await using var db = await DbFactory.CreateDbContextAsync();

                // The projection runs in the database; the flags and the formatted date are filled
                // in afterwards in memory because they depend on component state and the server's
                // time zone.
                Users = await db.AppUsers
                    .AsNoTracking()
                    .Select(u => new UserRow
                    {
                        UserId = u.UserId,
                        Username = u.Username,
                        Email = u.Email,
                        Role = u.Role,
                        IsActive = u.IsActive,
                        CreatedAt = u.CreatedAt
                    })
                    .OrderBy(x => x.Username)
                    .ToListAsync();

                foreach (var user in Users)
                {
                    // Converted to the server's local time, then shown as a two-digit day,
                    // abbreviated month, four-digit year and 12-hour time with an AM/PM
                    // designator.
                    user.CreatedAtText = user.CreatedAt.ToLocalTime().ToString("dd MMM yyyy hh:mm tt");
                    user.IsCurrentUser = CurrentUserId.HasValue && user.UserId == CurrentUserId.Value;
                    user.IsProtectedAdmin = string.Equals(user.Username, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase);

                    // The checks are ordered so the admin reason takes priority when the admin is
                    // also the signed-in user.
                    if (user.IsProtectedAdmin)
                    {
                        user.CanDelete = false;
                        user.DeleteBlockedReason = "The default admin account cannot be deleted.";
                    }
                    else if (user.IsCurrentUser)
                    {
                        user.CanDelete = false;
                        user.DeleteBlockedReason = "You cannot delete the account you are currently signed in with.";
                    }
                    else
                    {
                        user.CanDelete = true;
                        user.DeleteBlockedReason = "Delete this user";
                    }
                }
            }
            catch (Exception ex)
            {
                Message = $"Failed to load users: {ex.Message}";
                Users = new List<UserRow>();
            }
            finally
            {
                // Runs on success and failure alike, so the loading row never stays on screen.
                IsLoading = false;
            }
        }

        /// <summary>
        /// A header clicked again flips the direction; a new column starts ascending only for
        /// Username and descending for every other column.
        /// </summary>
        private void SortBy(string columnName)
        {
            // With Email ascending, clicking Email gives descending; clicking Created then gives
            // SortColumn "CreatedAt" descending, newest first.
            if (SortColumn == columnName)
            {
                SortAscending = !SortAscending;
            }
            else
            {
                SortColumn = columnName;
                SortAscending = columnName == "Username";
            }
        }

        /// <summary>
        /// Unsorted columns show a double arrow; the active column shows an up arrow for ascending
        /// and a down arrow for descending.
        /// </summary>
        private string SortIndicator(string columnName)
        {
            if (SortColumn != columnName)
                return "↕";

            return SortAscending ? "▲" : "▼";
        }

        private void GoBackToSettings()
        {
            Nav.NavigateTo("/settings");
        }

        private void GoToAddUser()
        {
            Nav.NavigateTo("/settings/user-management/add");
        }

        private void EditUser(int userId)
        {
            Nav.NavigateTo($"/settings/user-management/edit/{userId}");
        }

        /// <summary>
        /// Checks CanDelete again, so a blocked row never becomes pending and instead shows its
        /// reason in the message line.
        /// </summary>
        private void PromptDeleteUser(UserRow user)
        {
            Message = null;

            if (!user.CanDelete)
            {
                Message = user.DeleteBlockedReason;
                return;
            }

            // The username is stored alongside the id so the success message can name the user
            // after the list is reloaded.
            PendingDeleteUserId = user.UserId;
            PendingDeleteUsername = user.Username;
            Message = $"Click 'Confirm Delete' to permanently remove user '{user.Username}'.";
        }

        /// <summary>
        /// Clears both pending fields, which restores the normal Delete button on the row.
        /// </summary>
        private void CancelDelete()
        {
            PendingDeleteUserId = null;
            PendingDeleteUsername = string.Empty;
            Message = "Delete cancelled.";
        }

        /// <summary>
        /// Works from the stored pending id, not from a row object, and re-checks the rules against
        /// the freshly loaded database row, because the list may be stale since it was loaded.
        /// </summary>
        private async Task ConfirmDeleteUserAsync()
        {
            if (PendingDeleteUserId is null)
            {
                Message = "No user selected for deletion.";
                return;
            }

            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();

                // Tracked query, so the entity found here can be passed to Remove on the same
                // context.
                var user = await db.AppUsers
                    .FirstOrDefaultAsync(x => x.UserId == PendingDeleteUserId.Value);

                // The user may have been removed since the list loaded; the pending state is
                // cleared and the list reloaded.
                if (user is null)
                {
                    Message = "User not found.";
                    PendingDeleteUserId = null;
                    PendingDeleteUsername = string.Empty;
                    await LoadUsersAsync();
                    return;
                }

                // The admin rule is tested again on the stored username, independent of the row
                // flags computed at load time.
                if (string.Equals(user.Username, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase))
                {
                    Message = "The default admin account cannot be deleted.";
                    PendingDeleteUserId = null;
                    PendingDeleteUsername = string.Empty;
                    await LoadUsersAsync();
                    return;
                }

                // If CurrentUserId is null this check never blocks, and only the admin rule
                // applies.
                if (CurrentUserId.HasValue && user.UserId == CurrentUserId.Value)
                {
                    Message = "You cannot delete the account you are currently signed in with.";
                    PendingDeleteUserId = null;
                    PendingDeleteUsername = string.Empty;
                    await LoadUsersAsync();
                    return;
                }

                db.AppUsers.Remove(user);
                await db.SaveChangesAsync();

                // Captured before clearing the pending fields, because the success message is
                // built after they are reset.
                var deletedUsername = PendingDeleteUsername;
                PendingDeleteUserId = null;
                PendingDeleteUsername = string.Empty;

                // Reloaded before the message is set, since LoadUsersAsync resets Message to null.
                await LoadUsersAsync();
                Message = $"User '{deletedUsername}' deleted successfully.";
            }
            catch (Exception ex)
            {
                Message = $"Failed to delete user: {ex.Message}";
            }
        }

        /// <summary>
        /// View model for one row; the database columns come from the query projection, and the
        /// remaining properties are set in LoadUsersAsync.
        /// </summary>
        private sealed class UserRow
        {
            public int UserId { get; set; }
            public string Username { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            /// <summary>
            /// The default is overwritten by the projection on every load, so it only applies to a
            /// row built elsewhere.
            /// </summary>
            public string Role { get; set; } = "Admin";
            public bool IsActive { get; set; }
            public DateTime CreatedAt { get; set; }
            /// <summary>
            /// Display-only text; sorting uses CreatedAt.
            /// </summary>
            public string CreatedAtText { get; set; } = string.Empty;
            public bool IsCurrentUser { get; set; }
            public bool IsProtectedAdmin { get; set; }
            /// <summary>
            /// False by default, so a row is deletable only after LoadUsersAsync sets this
            /// explicitly.
            /// </summary>
            public bool CanDelete { get; set; }
            public string DeleteBlockedReason { get; set; } = string.Empty;
        }

        /// <summary>
        /// Applied to the page through [UserManagement.InteractiveServerRenderMode] and returns the
        /// built-in interactive server mode.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
