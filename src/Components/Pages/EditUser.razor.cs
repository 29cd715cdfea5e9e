/*
 * Loads one stored user by the route id, shows an edit form for it, and writes the changes back.
 * OnInitializedAsync reads the signed-in user before loading the row, so the load can tell when
 * the row is that same account. Model holds what the form edits and OriginalModel holds the loaded
 * values, which Reset copies back and the protected-admin check also reads. On a valid submit the
 * row is fetched again with tracking and the rules are checked again on the server before saving.
 * The page then returns to the user list. The render tree shows one of three bodies: a loading
 * text, a not-found notice, or the form.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Security.Claims;

namespace ESP32_Controller.Components.Pages
{
    /// <summary>
    /// The int constraint means only whole-number segments match this route and bind to UserId; the
    /// nested render-mode attribute makes the page's event handlers run interactively on the
    /// server.
    /// </summary>
    [Authorize]
    [Route("/settings/user-management/edit/{UserId:int}")]
    [EditUser.InteractiveServerRenderMode]
    public class EditUser : ComponentBase
    {
        /// <summary>
        /// Both database reads query by this route value, not by Model.UserId, so the save always
        /// targets the row named in the URL.
        /// </summary>
        [Parameter]
        public int UserId { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; } = null!;

        [Inject]
        private IDbContextFactory<AppDbContext> DbFactory { get; set; } = null!;

        /// <summary>
        /// When no authentication state cascades down, this stays null, CurrentUserId stays null
        /// and IsCurrentUser is false.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        /// <summary>
        /// Bound to the form, so typing changes this instance at once; Reset and LoadUserAsync
        /// replace it with a new instance rather than editing it in place.
        /// </summary>
        private EditUserInputModel Model = new();
        /// <summary>
        /// Holds the values as loaded and is kept as a separate object so that edits in Model never
        /// reach it.
        /// </summary>
        private EditUserInputModel OriginalModel = new();

        /// <summary>
        /// Starts true, so the first render, which can happen before OnInitializedAsync finishes,
        /// shows the loading text instead of an empty form.
        /// </summary>
        private bool IsLoading = true;
        private bool IsSaving;
        /// <summary>
        /// Stays false until a row is found, and is set back to false if loading throws, so the
        /// form is only built for a loaded user.
        /// </summary>
        private bool UserFound;

        private string CurrentUsername = string.Empty;
        private string? Message;
        /// <summary>
        /// Null when the user is not signed in or the NameIdentifier claim is missing or not an
        /// integer.
        /// </summary>
        private int? CurrentUserId;

        /// <summary>
        /// Compared with OrdinalIgnoreCase, so "Admin" and "ADMIN" match as well.
        /// </summary>
        private const string ProtectedAdminUsername = "admin";

        /// <summary>
        /// Either name matching is enough. Because Model is checked, typing "admin" into the
        /// username field turns this on during editing. Because OriginalModel is checked, the
        /// loaded admin still counts after the field is changed, which lets the save step reject a
        /// rename.
        /// </summary>
        private bool IsProtectedAdmin =>
            string.Equals(Model.Username, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(OriginalModel.Username, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Compares with Model.UserId, the id from the loaded row, which is 0 until a load
        /// succeeds. Example: a NameIdentifier claim of "7" while editing user 7 gives true.
        /// </summary>
        private bool IsCurrentUser =>
            CurrentUserId.HasValue && CurrentUserId.Value == Model.UserId;

        /// <summary>
        /// When true, the status select is disabled and the save forces IsActive to true.
        /// </summary>
        private bool StatusLocked =>
            IsProtectedAdmin || IsCurrentUser;

        /// <summary>
        /// The admin reason wins when both conditions hold, matching the order of the info panel in
        /// BuildFormContent.
        /// </summary>
        private string StatusLockedReason
        {
            get
            {
                if (IsProtectedAdmin)
                    return "The default admin account must remain active.";

                if (IsCurrentUser)
                    return "You cannot deactivate the account you are currently signed in with.";

                return string.Empty;
            }
        }

        /// <summary>
        /// The order matters: LoadUserAsync reads IsCurrentUser to force the status, and that needs
        /// CurrentUserId set first.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadCurrentUserAsync();
            await LoadUserAsync();
        }

        private async Task LoadCurrentUserAsync()
        {
            if (AuthenticationStateTask == null)
                return;

            var authState = await AuthenticationStateTask;
            var principal = authState.User;

            // For an anonymous principal, CurrentUsername stays empty and CurrentUserId stays
            // null.
            if (principal.Identity?.IsAuthenticated != true)
                return;

            CurrentUsername = principal.Identity.Name ?? string.Empty;

            // Example: "7" parses to 7. A missing claim gives null and "abc" fails TryParse; both
            // leave CurrentUserId null.
            var idText = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            if (int.TryParse(idText, out var parsedId))
                CurrentUserId = parsedId;
        }

        /// <summary>
        /// Sets IsLoading and UserFound for rendering. On success it fills Model and OriginalModel
        /// from the row; on failure it leaves a message instead.
        /// </summary>
        private async Task LoadUserAsync()
        {
            IsLoading = true;
            Message = null;

            try
            {
                // Each operation takes its own context from the factory and disposes it at the end
                // of the block, so no context stays alive between the load and the save.
                await using var db = await DbFactory.CreateDbContextAsync();

                // No tracking is needed because the entity is only copied into form models; the
                // save reads it again in its own context.
                var user = await db.AppUsers
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.UserId == UserId);

                if (user == null)
                {
                    UserFound = false;
                    return;
                }

                UserFound = true;

                // Copies each field by value into a fresh model. Password and ConfirmPassword keep
                // their empty defaults, so the stored hash never reaches the form.
                Model = new EditUserInputModel
                {
                    UserId = user.UserId,
                    Username = user.Username,
                    Email = user.Email,
                    IsActive = user.IsActive
                };

                OriginalModel = new EditUserInputModel
                {
                    UserId = user.UserId,
                    Username = user.Username,
                    Email = user.Email,
                    IsActive = user.IsActive
                };

                // A stored inactive row for the admin or for the signed-in user still shows as
                // Active, and Reset restores Active, matching what the save will write.
                if (IsProtectedAdmin || IsCurrentUser)
                {
                    Model.IsActive = true;
                    OriginalModel.IsActive = true;
                }
            }
            catch (Exception ex)
            {
                // Hides the form behind the not-found branch and shows the exception text in the
                // message area.
                Message = $"Failed to load user: {ex.Message}";
                UserFound = false;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Runs only after the DataAnnotations checks pass. Every failed rule sets Message and
        /// returns without saving. Example: Password "abc123" with an empty ConfirmPassword stops
        /// at "Confirm the new password."
        /// </summary>
        private async Task HandleValidSubmit()
        {
            Message = null;

            // The pair is checked only if either field has content; two blank fields skip this
            // block and keep the current password.
            if (!string.IsNullOrWhiteSpace(Model.Password) || !string.IsNullOrWhiteSpace(Model.ConfirmPassword))
            {
                if (string.IsNullOrWhiteSpace(Model.Password))
                {
                    Message = "Enter the new password.";
                    return;
                }

                if (string.IsNullOrWhiteSpace(Model.ConfirmPassword))
                {
                    Message = "Confirm the new password.";
                    return;
                }

                // An exact comparison with no trimming, so "secret1" and "secret1 " do not match.
                if (Model.Password != Model.ConfirmPassword)
                {
                    Message = "New Password and Confirm New Password do not match.";
                    return;
                }
            }

            // Disables both buttons during the save. The finally block resets it on every exit,
            // including the early returns inside try.
            IsSaving = true;

            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();

                // Tracked, so the property assignments below are written by SaveChangesAsync. If
                // the row was deleted after the page loaded, this returns null.
                var user = await db.AppUsers.FirstOrDefaultAsync(x => x.UserId == UserId);

                if (user == null)
                {
                    Message = "User not found.";
                    return;
                }

                // Example: "  bob  " becomes "bob", and that trimmed value is both checked for
                // duplicates and stored.
                var newUsername = (Model.Username ?? string.Empty).Trim();
                var newEmail = (Model.Email ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(newUsername))
                {
                    Message = "Username is required.";
                    return;
                }

                if (string.IsNullOrWhiteSpace(newEmail))
                {
                    Message = "Email is required.";
                    return;
                }

                // Example: the loaded admin with "root" entered is rejected. "ADMIN" passes the
                // ignore-case comparison and is saved as typed.
                if (IsProtectedAdmin &&
                    !string.Equals(newUsername, ProtectedAdminUsername, StringComparison.OrdinalIgnoreCase))
                {
                    Message = "The default admin username cannot be changed.";
                    return;
                }

                // Excludes this row, so keeping the current username does not count as a
                // duplicate; the match runs as a database query.
                var duplicateUsername = await db.AppUsers.AnyAsync(
                    x => x.UserId != UserId && x.Username == newUsername);

                if (duplicateUsername)
                {
                    Message = "That username already exists.";
                    return;
                }

                // Same rule as the username check: any other row with the same trimmed email
                // blocks the save.
                var duplicateEmail = await db.AppUsers.AnyAsync(
                    x => x.UserId != UserId && x.Email == newEmail);

                if (duplicateEmail)
                {
                    Message = "That email address already exists.";
                    return;
                }

                user.Username = newUsername;
                user.Email = newEmail;

                // Enforced here on the server as well, since the disabled select in the browser
                // does not stop a false value from reaching Model.
                if (IsProtectedAdmin || IsCurrentUser)
                {
                    user.IsActive = true;
                }
                else
                {
                    user.IsActive = Model.IsActive;
                }

                // A blank password leaves PasswordHash unchanged; otherwise the stored value comes
                // from PasswordService.HashPassword, not the typed text.
                if (!string.IsNullOrWhiteSpace(Model.Password))
                {
                    user.PasswordHash = PasswordService.HashPassword(Model.Password);
                }

                // If this throws, the catch shows the error and the page stays put, so navigation
                // happens only after a successful write.
                await db.SaveChangesAsync();

                Nav.NavigateTo("/settings/user-management");
            }
            catch (Exception ex)
            {
                Message = $"Failed to update user: {ex.Message}";
            }
            finally
            {
                IsSaving = false;
            }
        }

        /// <summary>
        /// Discards unsaved edits without touching the database.
        /// </summary>
        private void ResetForm()
        {
            Message = null;

            // A new instance gives EditForm a new Model, so it builds a new EditContext and drops
            // the earlier validation messages. Both password fields are cleared.
            Model = new EditUserInputModel
            {
                UserId = OriginalModel.UserId,
                Username = OriginalModel.Username,
                Email = OriginalModel.Email,
                IsActive = OriginalModel.IsActive,
                Password = string.Empty,
                ConfirmPassword = string.Empty
            };

            // Evaluated against the restored Model, so the admin or the signed-in user is shown as
            // Active again.
            if (IsProtectedAdmin || IsCurrentUser)
            {
                Model.IsActive = true;
            }
        }

        private void GoBack()
        {
            Nav.NavigateTo("/settings/user-management");
        }

        /// <summary>
        /// Builds the page markup directly. Each sequence number is a fixed literal that lets the
        /// renderer match frames between renders, so new frames need unused numbers and existing
        /// ones must not be renumbered or computed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Edit User")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "edit-user-page");
            builder.AddAttribute(6, "b-d9z7jjd63n");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "edit-user-card");
            builder.AddAttribute(9, "b-d9z7jjd63n");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "header");
            builder.AddAttribute(12, "b-d9z7jjd63n");
            builder.AddMarkupContent(13, "<div b-d9z7jjd63n><div class=\"breadcrumb\" b-d9z7jjd63n><a href=\"/\" b-d9z7jjd63n>Home</a>\r\n                    <span class=\"sep\" b-d9z7jjd63n>›</span>\r\n                    <a href=\"/settings\" b-d9z7jjd63n>Settings</a>\r\n                    <span class=\"sep\" b-d9z7jjd63n>›</span>\r\n                    <a href=\"/settings/user-management\" b-d9z7jjd63n>User Management</a>\r\n                    <span class=\"sep\" b-d9z7jjd63n>›</span>\r\n                    <span b-d9z7jjd63n>Edit User</span></div>\r\n\r\n                <h1 b-d9z7jjd63n>Edit User</h1>\r\n                <p class=\"subtitle\" b-d9z7jjd63n>\r\n                    Update user details, status, and password.\r\n                </p></div>\r\n\r\n            ");

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "back-btn");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(18, "b-d9z7jjd63n");
            builder.AddMarkupContent(19, "\r\n                Back to User Management\r\n            ");
            builder.CloseElement();
            builder.CloseElement();

            // Sits above the body branches, so a message also shows next to the loading text or
            // the not-found notice.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "message");
                builder.AddAttribute(22, "b-d9z7jjd63n");
                builder.AddContent(23, Message);
                builder.CloseElement();
            }

            // Only one branch renders: loading, then not found, then the form. A failed load
            // reaches not found through UserFound being false.
            if (IsLoading)
            {
                builder.AddMarkupContent(24, "<div class=\"message\" b-d9z7jjd63n>Loading user...</div>");
            }
            else if (!UserFound)
            {
                builder.AddMarkupContent(25, "<div class=\"validation-summary\" b-d9z7jjd63n>\r\n                User not found.\r\n            </div>");
            }
            else
            {
                // OnValidSubmit fires only when the DataAnnotations rules on Model pass; invalid
                // input shows in the validation summary and the field messages instead.
                builder.OpenComponent<EditForm>(26);
                builder.AddComponentParameter(27, "Model", Model);
                builder.AddComponentParameter(28, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
                // The EditContext argument goes unused; BuildFormContent reads the component's
                // fields directly, so it always renders the current Model.
                builder.AddAttribute(29, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder => BuildFormContent(formBuilder)));
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Each input writes back into Model through its ValueChanged callback, and each
        /// ValueExpression ties it to its ValidationMessage.
        /// </summary>
        private void BuildFormContent(RenderTreeBuilder formBuilder)
        {
            formBuilder.OpenComponent<DataAnnotationsValidator>(30);
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(31, "\r\n                ");
            formBuilder.OpenComponent<ValidationSummary>(32);
            formBuilder.AddComponentParameter(33, "class", "validation-summary");
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(34, "\r\n\r\n                ");

            formBuilder.OpenElement(35, "div");
            formBuilder.AddAttribute(36, "class", "details-grid");
            formBuilder.AddAttribute(37, "b-d9z7jjd63n");

            formBuilder.OpenElement(38, "div");
            formBuilder.AddAttribute(39, "class", "detail-box");
            formBuilder.AddAttribute(40, "b-d9z7jjd63n");
            formBuilder.AddMarkupContent(41, "<label for=\"userId\" b-d9z7jjd63n>User ID</label>\r\n                        ");
            formBuilder.OpenElement(42, "input");
            formBuilder.AddAttribute(43, "id", "userId");
            formBuilder.AddAttribute(44, "class", "form-input");
            // Shown as read-only text; the form never changes the id, and the save uses the route
            // UserId.
            formBuilder.AddAttribute(45, "value", Model.UserId);
            formBuilder.AddAttribute(46, "readonly");
            formBuilder.AddAttribute(47, "b-d9z7jjd63n");
            formBuilder.CloseElement();
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(48, "\r\n\r\n                    ");
            formBuilder.AddMarkupContent(49, "<div class=\"detail-box\" b-d9z7jjd63n><label for=\"role\" b-d9z7jjd63n>Role</label>\r\n                        <input id=\"role\" class=\"form-input\" value=\"Admin\" readonly b-d9z7jjd63n></div>\r\n\r\n                    ");

            formBuilder.OpenElement(50, "div");
            formBuilder.AddAttribute(51, "class", "detail-box");
            formBuilder.AddAttribute(52, "b-d9z7jjd63n");
            formBuilder.AddMarkupContent(53, "<label for=\"username\" b-d9z7jjd63n>Username</label>\r\n                        ");
            formBuilder.OpenComponent<InputText>(54);
            formBuilder.AddComponentParameter(55, "id", "username");
            formBuilder.AddComponentParameter(56, "class", "form-input");
            // Read-only while the protected-admin rule applies; HandleValidSubmit still rejects a
            // rename if the field is changed anyway.
            formBuilder.AddComponentParameter(57, "readonly", IsProtectedAdmin);
            formBuilder.AddComponentParameter(58, "Value", Model.Username);
            formBuilder.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Username = value));
            formBuilder.AddComponentParameter(60, "ValueExpression", (Expression<Func<string>>)(() => Model.Username));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(61, "\r\n                        ");
            formBuilder.OpenComponent<ValidationMessage<string>>(62);
            formBuilder.AddComponentParameter(63, "For", (Expression<Func<string>>)(() => Model.Username));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(64, "\r\n\r\n                    ");

            formBuilder.OpenElement(65, "div");
            formBuilder.AddAttribute(66, "class", "detail-box");
            formBuilder.AddAttribute(67, "b-d9z7jjd63n");
            formBuilder.AddMarkupContent(68, "<label for=\"email\" b-d9z7jjd63n>Email</label>\r\n                        ");
            formBuilder.OpenComponent<InputText>(69);
            formBuilder.AddComponentParameter(70, "id", "email");
            formBuilder.AddComponentParameter(71, "class", "form-input");
            formBuilder.AddComponentParameter(72, "Value", Model.Email);
            formBuilder.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Email = value));
            formBuilder.AddComponentParameter(74, "ValueExpression", (Expression<Func<string>>)(() => Model.Email));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(75, "\r\n                        ");
            formBuilder.OpenComponent<ValidationMessage<string>>(76);
            formBuilder.AddComponentParameter(77, "For", (Expression<Func<string>>)(() => Model.Email));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(78, "\r\n\r\n                    ");

            formBuilder.OpenElement(79, "div");
            formBuilder.AddAttribute(80, "class", "detail-box");
            formBuilder.AddAttribute(81, "b-d9z7jjd63n");
            formBuilder.AddMarkupContent(82, "<label for=\"password\" b-d9z7jjd63n>New Password</label>\r\n                        ");
            formBuilder.OpenComponent<InputText>(83);
            formBuilder.AddComponentParameter(84, "id", "password");
            // Only the input type masks the text; the value still binds into Model.Password like
            // the other fields.
            formBuilder.AddComponentParameter(85, "type", "password");
            formBuilder.AddComponentParameter(86, "class", "form-input");
            formBuilder.AddComponentParameter(87, "Value", Model.Password);
            formBuilder.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Password = value));
            formBuilder.AddComponentParameter(89, "ValueExpression", (Expression<Func<string>>)(() => Model.Password));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(90, "\r\n                        ");
            formBuilder.OpenComponent<ValidationMessage<string>>(91);
            formBuilder.AddComponentParameter(92, "For", (Expression<Func<string>>)(() => Model.Password));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(93, "\r\n                        ");
            formBuilder.AddMarkupContent(94, "<div class=\"field-hint\" b-d9z7jjd63n>Leave blank to keep the current password.</div>");
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(95, "\r\n\r\n                    ");

            formBuilder.OpenElement(96, "div");
            formBuilder.AddAttribute(97, "class", "detail-box");
            formBuilder.AddAttribute(98, "b-d9z7jjd63n");
            formBuilder.AddMarkupContent(99, "<label for=\"confirmPassword\" b-d9z7jjd63n>Confirm New Password</label>\r\n                        ");
            formBuilder.OpenComponent<InputText>(100);
            formBuilder.AddComponentParameter(101, "id", "confirmPassword");
            formBuilder.AddComponentParameter(102, "type", "password");
            formBuilder.AddComponentParameter(103, "class", "form-input");
            formBuilder.AddComponentParameter(104, "Value", Model.ConfirmPassword);
            formBuilder.AddComponentParameter(105, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.ConfirmPassword = value));
            formBuilder.AddComponentParameter(106, "ValueExpression", (Expression<Func<string>>)(() => Model.ConfirmPassword));
            formBuilder.CloseComponent();
            formBuilder.AddMarkupContent(107, "\r\n                        ");
            formBuilder.OpenComponent<ValidationMessage<string>>(108);
            formBuilder.AddComponentParameter(109, "For", (Expression<Func<string>>)(() => Model.ConfirmPassword));
            formBuilder.CloseComponent();
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(110, "\r\n\r\n                    ");

            formBuilder.OpenElement(111, "div");
            formBuilder.AddAttribute(112, "class", "detail-box");
            formBuilder.AddAttribute(113, "b-d9z7jjd63n");
            formBuilder.AddMarkupContent(114, "<label for=\"isActive\" b-d9z7jjd63n>Status</label>\r\n                        ");
            // Binding to bool lets the "true" and "false" option values parse straight into
            // Model.IsActive.
            formBuilder.OpenComponent<InputSelect<bool>>(115);
            formBuilder.AddComponentParameter(116, "id", "isActive");
            formBuilder.AddComponentParameter(117, "class", "form-select");
            // Disabling the select only affects the browser; the forced true value on save is what
            // enforces the rule.
            formBuilder.AddComponentParameter(118, "disabled", StatusLocked);
            formBuilder.AddComponentParameter(119, "Value", Model.IsActive);
            formBuilder.AddComponentParameter(120, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Model.IsActive = value));
            formBuilder.AddComponentParameter(121, "ValueExpression", (Expression<Func<bool>>)(() => Model.IsActive));
            formBuilder.AddComponentParameter(122, "ChildContent", (RenderFragment)(optionsBuilder =>
            {
                optionsBuilder.AddMarkupContent(123, "<option value=\"true\" b-d9z7jjd63n>Active</option>\r\n                            ");
                optionsBuilder.AddMarkupContent(124, "<option value=\"false\" b-d9z7jjd63n>Inactive</option>");
            }));
            formBuilder.CloseComponent();

            // The hint text comes from StatusLockedReason, so the two stay in step with
            // StatusLocked.
            if (StatusLocked)
            {
                formBuilder.OpenElement(125, "div");
                formBuilder.AddAttribute(126, "class", "field-hint");
                formBuilder.AddAttribute(127, "b-d9z7jjd63n");
                formBuilder.AddContent(128, StatusLockedReason);
                formBuilder.CloseElement();
            }

            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(129, "\r\n\r\n                    ");

            formBuilder.OpenElement(130, "div");
            formBuilder.AddAttribute(131, "class", "detail-box");
            formBuilder.AddAttribute(132, "b-d9z7jjd63n");
            formBuilder.AddMarkupContent(133, "<label b-d9z7jjd63n>Protected Rules</label>\r\n                        ");
            formBuilder.OpenElement(134, "div");
            formBuilder.AddAttribute(135, "class", "info-panel");
            formBuilder.AddAttribute(136, "b-d9z7jjd63n");

            // Checked in the same order as StatusLockedReason, so the protected admin takes
            // precedence when editing one's own admin account.
            if (IsProtectedAdmin)
            {
                formBuilder.AddMarkupContent(137, "<div b-d9z7jjd63n>Default admin username cannot be changed.</div>\r\n                                ");
                formBuilder.AddMarkupContent(138, "<div b-d9z7jjd63n>Default admin account cannot be deactivated.</div>");
            }
            else if (IsCurrentUser)
            {
                formBuilder.AddMarkupContent(139, "<div b-d9z7jjd63n>You are editing the account currently signed in.</div>\r\n                                ");
                formBuilder.AddMarkupContent(140, "<div b-d9z7jjd63n>You cannot deactivate your own account while logged in.</div>");
            }
            else
            {
                formBuilder.AddMarkupContent(141, "<div b-d9z7jjd63n>Standard user account.</div>\r\n                                ");
                formBuilder.AddMarkupContent(142, "<div b-d9z7jjd63n>Username, email, status, and password can be updated.</div>");
            }

            formBuilder.CloseElement();
            formBuilder.CloseElement();
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(143, "\r\n\r\n                ");

            formBuilder.OpenElement(144, "div");
            formBuilder.AddAttribute(145, "class", "action-row");
            formBuilder.AddAttribute(146, "b-d9z7jjd63n");

            formBuilder.OpenElement(147, "button");
            formBuilder.AddAttribute(148, "type", "submit");
            formBuilder.AddAttribute(149, "class", "save-btn");
            // Blocks a second submit while a save is running; IsSaving goes back to false in the
            // finally block of HandleValidSubmit.
            formBuilder.AddAttribute(150, "disabled", IsSaving);
            formBuilder.AddAttribute(151, "b-d9z7jjd63n");
            formBuilder.AddContent(152, IsSaving ? "Saving Changes..." : "Save Changes");
            formBuilder.CloseElement();
            formBuilder.AddMarkupContent(153, "\r\n\r\n                    ");

            formBuilder.OpenElement(154, "button");
            formBuilder.AddAttribute(155, "type", "button");
            formBuilder.AddAttribute(156, "class", "delete-cancel-btn");
            // A button type keeps the Reset click from submitting the form; it only runs
            // ResetForm.
            formBuilder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
            formBuilder.AddAttribute(158, "disabled", IsSaving);
            formBuilder.AddAttribute(159, "b-d9z7jjd63n");
            formBuilder.AddMarkupContent(160, "\r\n                        Reset\r\n                    ");
            formBuilder.CloseElement();

            formBuilder.CloseElement();
        }

        /// <summary>
        /// Checked by DataAnnotationsValidator on submit. Username and Email must be present and
        /// within length, and Email must have a valid address format.
        /// </summary>
        private sealed class EditUserInputModel
        {
            public int UserId { get; set; }

            [Required(ErrorMessage = "Username is required.")]
            [StringLength(100, ErrorMessage = "Username must be 100 characters or less.")]
            public string Username { get; set; } = string.Empty;

            [Required(ErrorMessage = "Email is required.")]
            [EmailAddress(ErrorMessage = "Enter a valid email address.")]
            [StringLength(200, ErrorMessage = "Email must be 200 characters or less.")]
            public string Email { get; set; } = string.Empty;

            // A blank password passes, since blank keeps the current one; any other must have 6 to
            // 100 characters.
            [RegularExpression(".{6,100}", ErrorMessage = "New password must be at least 6 characters.")]
            public string Password { get; set; } = string.Empty;

            /// <summary>
            /// Carries no attributes; its match with Password is checked only in HandleValidSubmit.
            /// </summary>
            public string ConfirmPassword { get; set; } = string.Empty;
            /// <summary>
            /// Defaults to active; LoadUserAsync overwrites it with the stored value.
            /// </summary>
            public bool IsActive { get; set; } = true;
        }

        /// <summary>
        /// Lets the page request interactive server rendering through an attribute, so its event
        /// callbacks run on the server over the live connection.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
