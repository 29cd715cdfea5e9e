/*
 * A Blazor page that lets the signed-in user change their own password. On startup it reads the
 * numeric user id from the authentication state, then loads that user's username and email
 * read-only. A valid form submit re-reads the user with change tracking, checks that the account
 * is active and that the current password is correct, stores a new hash through PasswordService
 * and saves. The fields IsLoading, UserFound, IsSaving and Message drive what BuildRenderTree
 * shows; each handler sets them and Blazor re-renders after the handler completes.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Security.Claims;

namespace ESP32_Controller.Components.Pages
{
    /// <summary>
    /// Asks the authorization layer to require a signed-in user for this route;
    /// LoadCurrentUserAsync still handles a missing or unauthenticated state on its own.
    /// </summary>
    [Authorize]
    [Route("/settings/my-security")]
    [InteractiveServerRenderMode]
    public class MySecurity : ComponentBase
    {
        /// <summary>
        /// Added to every element and also repeated inside the literal markup strings below, so a
        /// change here must be copied into those strings for scoped styles to keep matching.
        /// </summary>
        private const string ScopeAttribute = "b-gtv7z3oyur";

        /// <summary>
        /// This can be null when no authentication state is cascaded, and LoadCurrentUserAsync
        /// returns early in that case.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        /// <summary>
        /// Each load and save creates and disposes its own context from this factory, so no context
        /// outlives one operation on the long-lived component.
        /// </summary>
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;

        /// <summary>
        /// This is bound to the EditForm. It is replaced with a new instance after a successful
        /// save or a reset, which also clears the typed passwords.
        /// </summary>
        private ChangePasswordInputModel Model = new();
        /// <summary>
        /// Starts as true so the first render, which can happen before OnInitializedAsync finishes,
        /// shows the loading text and not the "not found" text.
        /// </summary>
        private bool IsLoading = true;
        private bool IsSaving;
        /// <summary>
        /// Stays false unless LoadAccountAsync finds the user row, so a missing id, a missing row
        /// or a load error all show the "could not be found" panel.
        /// </summary>
        private bool UserFound;

        private string AccountUsername = string.Empty;
        private string AccountEmail = string.Empty;
        private bool IsErrorMessage;
        private string? Message;
        /// <summary>
        /// Null until a NameIdentifier claim parses as an int, for example "42" gives 42; "abc" or
        /// no claim leaves it null.
        /// </summary>
        private int? CurrentUserId;

        /// <summary>
        /// Render tree sequence numbers must stay fixed for each position so Blazor's diffing can
        /// match frames between renders. The conditional branches keep separate number ranges for
        /// that reason.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, "My Security");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "my-security-page");
            builder.AddAttribute(6, ScopeAttribute);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "my-security-card");
            builder.AddAttribute(9, ScopeAttribute);

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "header");
            builder.AddAttribute(12, ScopeAttribute);
            // The breadcrumb and heading are static, so they are emitted as one markup block and
            // are not diffed element by element.
            builder.AddMarkupContent(13, "<div b-gtv7z3oyur><div class=\"breadcrumb\" b-gtv7z3oyur><a href=\"/\" b-gtv7z3oyur>Home</a>\r\n                    <span class=\"sep\" b-gtv7z3oyur>›</span>\r\n                    <a href=\"/settings\" b-gtv7z3oyur>Settings</a>\r\n                    <span class=\"sep\" b-gtv7z3oyur>›</span>\r\n                    <span b-gtv7z3oyur>My Security</span></div>\r\n\r\n                <h1 b-gtv7z3oyur>My Security</h1>\r\n                <p class=\"subtitle\" b-gtv7z3oyur>\r\n                    Change your own password for the account currently signed in.\r\n                </p></div>\r\n\r\n            ");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "back-btn");
            // Navigates to /settings through GoBack; the button is type="button" and sits outside
            // the form, so it never submits anything.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(18, ScopeAttribute);
            builder.AddMarkupContent(19, "\r\n                Back to Settings\r\n            ");
            builder.CloseElement();
            builder.CloseElement();

            // The message banner is shown above all three states (loading, not found, form).
            // IsErrorMessage picks the "error-message" or "success-message" CSS class.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "message " + (IsErrorMessage ? "error-message" : "success-message"));
                builder.AddAttribute(22, ScopeAttribute);
                builder.AddContent(23, Message);
                builder.CloseElement();
            }

            // LoadAccountAsync decides the three-way choice, in this order: loading text, then the
            // not-found panel, then the account details and the form.
            if (IsLoading)
            {
                builder.AddMarkupContent(24, "<div class=\"message\" b-gtv7z3oyur>Loading account details...</div>");
            }
            else if (!UserFound)
            {
                builder.AddMarkupContent(25, "<div class=\"validation-summary\" b-gtv7z3oyur>\r\n                The signed-in user account could not be found.\r\n            </div>");
            }
            else
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "details-grid");
                builder.AddAttribute(28, ScopeAttribute);

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "detail-box");
                builder.AddAttribute(31, ScopeAttribute);
                builder.AddMarkupContent(32, "<label b-gtv7z3oyur>Username</label>\r\n                    ");
                builder.OpenElement(33, "input");
                builder.AddAttribute(34, "class", "form-input");
                builder.AddAttribute(35, "value", AccountUsername);
                builder.AddAttribute(36, "readonly");
                builder.AddAttribute(37, ScopeAttribute);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n\r\n                ");

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "detail-box");
                builder.AddAttribute(41, ScopeAttribute);
                builder.AddMarkupContent(42, "<label b-gtv7z3oyur>Email</label>\r\n                    ");
                builder.OpenElement(43, "input");
                builder.AddAttribute(44, "class", "form-input");
                builder.AddAttribute(45, "value", AccountEmail);
                builder.AddAttribute(46, "readonly");
                builder.AddAttribute(47, ScopeAttribute);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // EditForm builds its EditContext from Model and calls HandleValidSubmit only
                // after DataAnnotationsValidator reports no errors. Data annotation failures
                // therefore never reach the handler.
                builder.OpenComponent<EditForm>(48);
                builder.AddComponentParameter(49, "Model", Model);
                builder.AddComponentParameter(50, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
                // The child content is re-evaluated on each render, so it always reads the current
                // Model, including after Model has been replaced.
                builder.AddAttribute(51, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
                {
                    formBuilder.OpenComponent<DataAnnotationsValidator>(52);
                    formBuilder.CloseComponent();
                    formBuilder.AddMarkupContent(53, "\r\n                ");
                    formBuilder.OpenComponent<ValidationSummary>(54);
                    formBuilder.AddComponentParameter(55, "class", "validation-summary");
                    formBuilder.CloseComponent();
                    formBuilder.AddMarkupContent(56, "\r\n\r\n                ");

                    formBuilder.OpenElement(57, "div");
                    formBuilder.AddAttribute(58, "class", "details-grid");
                    formBuilder.AddAttribute(59, ScopeAttribute);

                    formBuilder.OpenElement(60, "div");
                    formBuilder.AddAttribute(61, "class", "detail-box");
                    formBuilder.AddAttribute(62, ScopeAttribute);
                    formBuilder.AddMarkupContent(63, "<label for=\"currentPassword\" b-gtv7z3oyur>Current Password</label>\r\n                        ");
                    formBuilder.OpenComponent<InputText>(64);
                    formBuilder.AddComponentParameter(65, "id", "currentPassword");
                    formBuilder.AddComponentParameter(66, "type", "password");
                    formBuilder.AddComponentParameter(67, "class", "form-input");
                    // Value, ValueChanged and ValueExpression together make a two-way binding.
                    // ValueExpression lets ValidationMessage and the EditContext find the field's
                    // errors by the same property.
                    formBuilder.AddComponentParameter(68, "Value", Model.CurrentPassword);
                    formBuilder.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Model.CurrentPassword = value; }));
                    formBuilder.AddComponentParameter(70, "ValueExpression", (Expression<Func<string>>)(() => Model.CurrentPassword));
                    formBuilder.CloseComponent();
                    formBuilder.AddMarkupContent(71, "\r\n                        ");
                    // This shows only the messages for CurrentPassword, such as "Current Password
                    // is required." when the box is left empty.
                    formBuilder.OpenComponent<ValidationMessage<string>>(72);
                    formBuilder.AddComponentParameter(73, "For", (Expression<Func<string>>)(() => Model.CurrentPassword));
                    formBuilder.CloseComponent();
                    formBuilder.CloseElement();
                    formBuilder.AddMarkupContent(74, "\r\n\r\n                    ");

                    formBuilder.OpenElement(75, "div");
                    formBuilder.AddAttribute(76, "class", "detail-box");
                    formBuilder.AddAttribute(77, ScopeAttribute);
                    formBuilder.AddMarkupContent(78, "<label for=\"newPassword\" b-gtv7z3oyur>New Password</label>\r\n                        ");
                    formBuilder.OpenComponent<InputText>(79);
                    formBuilder.AddComponentParameter(80, "id", "newPassword");
                    formBuilder.AddComponentParameter(81, "type", "password");
                    formBuilder.AddComponentParameter(82, "class", "form-input");
                    formBuilder.AddComponentParameter(83, "Value", Model.NewPassword);
                    formBuilder.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Model.NewPassword = value; }));
                    formBuilder.AddComponentParameter(85, "ValueExpression", (Expression<Func<string>>)(() => Model.NewPassword));
                    formBuilder.CloseComponent();
                    formBuilder.AddMarkupContent(86, "\r\n                        ");
                    formBuilder.OpenComponent<ValidationMessage<string>>(87);
                    formBuilder.AddComponentParameter(88, "For", (Expression<Func<string>>)(() => Model.NewPassword));
                    formBuilder.CloseComponent();
                    formBuilder.AddMarkupContent(89, "\r\n                        ");
                    // The hint matches the MinimumLength of 6 on NewPassword; the StringLength
                    // limit of 100 is not mentioned in the hint.
                    formBuilder.AddMarkupContent(90, "<div class=\"field-hint\" b-gtv7z3oyur>Use at least 6 characters.</div>");
                    formBuilder.CloseElement();
                    formBuilder.AddMarkupContent(91, "\r\n\r\n                    ");

                    formBuilder.OpenElement(92, "div");
                    formBuilder.AddAttribute(93, "class", "detail-box");
                    formBuilder.AddAttribute(94, ScopeAttribute);
                    formBuilder.AddMarkupContent(95, "<label for=\"confirmPassword\" b-gtv7z3oyur>Confirm New Password</label>\r\n                        ");
                    formBuilder.OpenComponent<InputText>(96);
                    formBuilder.AddComponentParameter(97, "id", "confirmPassword");
                    formBuilder.AddComponentParameter(98, "type", "password");
                    formBuilder.AddComponentParameter(99, "class", "form-input");
                    formBuilder.AddComponentParameter(100, "Value", Model.ConfirmPassword);
                    formBuilder.AddComponentParameter(101, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { Model.ConfirmPassword = value; }));
                    formBuilder.AddComponentParameter(102, "ValueExpression", (Expression<Func<string>>)(() => Model.ConfirmPassword));
                    formBuilder.CloseComponent();
                    formBuilder.AddMarkupContent(103, "\r\n                        ");
                    formBuilder.OpenComponent<ValidationMessage<string>>(104);
                    formBuilder.AddComponentParameter(105, "For", (Expression<Func<string>>)(() => Model.ConfirmPassword));
                    formBuilder.CloseComponent();
                    formBuilder.CloseElement();
                    formBuilder.AddMarkupContent(106, "\r\n\r\n                    ");
                    formBuilder.AddMarkupContent(107, "<div class=\"detail-box\" b-gtv7z3oyur><label b-gtv7z3oyur>Password Rules</label>\r\n                        <div class=\"info-panel\" b-gtv7z3oyur><div b-gtv7z3oyur>Enter your current password to confirm the change.</div>\r\n                            <div b-gtv7z3oyur>The new password must match the confirmation field.</div>\r\n                            <div b-gtv7z3oyur>After saving, your new password will be used at the next login.</div></div></div>");
                    formBuilder.CloseElement();
                    formBuilder.AddMarkupContent(108, "\r\n\r\n                ");

                    formBuilder.OpenElement(109, "div");
                    formBuilder.AddAttribute(110, "class", "action-row");
                    formBuilder.AddAttribute(111, ScopeAttribute);
                    formBuilder.OpenElement(112, "button");
                    formBuilder.AddAttribute(113, "type", "submit");
                    formBuilder.AddAttribute(114, "class", "save-btn");
                    // Blazor leaves out the disabled attribute when IsSaving is false. While a
                    // save is running, this stops a second submit on the same component.
                    formBuilder.AddAttribute(115, "disabled", IsSaving);
                    formBuilder.AddAttribute(116, ScopeAttribute);
                    // Shows "Updating Password..." while the save is running.
                    formBuilder.AddContent(117, IsSaving ? "Updating Password..." : "Update Password");
                    formBuilder.CloseElement();
                    formBuilder.AddMarkupContent(118, "\r\n\r\n                    ");
                    formBuilder.OpenElement(119, "button");
                    formBuilder.AddAttribute(120, "type", "button");
                    formBuilder.AddAttribute(121, "class", "reset-btn");
                    // The Reset button is disabled during a save as well, so the model cannot be
                    // swapped out while HandleValidSubmit is still using it.
                    formBuilder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
                    formBuilder.AddAttribute(123, "disabled", IsSaving);
                    formBuilder.AddAttribute(124, ScopeAttribute);
                    formBuilder.AddMarkupContent(125, "\r\n                        Reset\r\n                    ");
                    formBuilder.CloseElement();
                    formBuilder.CloseElement();
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The order of these calls matters: LoadAccountAsync reads CurrentUserId, which is set
        /// only by LoadCurrentUserAsync.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadCurrentUserAsync();
            await LoadAccountAsync();
        }

        private async Task LoadCurrentUserAsync()
        {
            // If either early return below is taken, CurrentUserId stays null, and the page then
            // shows the not-found panel.
            if (AuthenticationStateTask is null)
            {
                return;
            }

            var authState = await AuthenticationStateTask;
            var user = authState.User;

            // Uses a comparison with true so that a null Identity counts as not authenticated.
            if (user.Identity?.IsAuthenticated != true)
            {
                return;
            }

            var claim = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

            // A claim value that is not an int is ignored without an error message; it leads to
            // the same not-found panel as a missing claim.
            if (int.TryParse(claim, out var userId))
            {
                CurrentUserId = userId;
            }
        }

        private async Task LoadAccountAsync()
        {
            // This clears any earlier banner so that a reload starts with no message.
            IsLoading = true;
            Message = null;
            IsErrorMessage = false;

            try
            {
                // The return happens inside the try block, so the finally block still sets
                // IsLoading to false.
                if (!CurrentUserId.HasValue)
                {
                    UserFound = false;
                    return;
                }

                await using var db = await DbFactory.CreateDbContextAsync();

                // A no-tracking query is enough here because these values are only displayed. The
                // save path loads the user again, with tracking.
                var user = await db.AppUsers
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.UserId == CurrentUserId.Value);

                if (user is null)
                {
                    UserFound = false;
                    return;
                }

                UserFound = true;
                AccountUsername = user.Username;
                AccountEmail = user.Email;
            }
            catch (Exception ex)
            {
                // A load failure shows both the not-found panel and the exception text in the
                // error banner.
                UserFound = false;
                Message = $"Failed to load account: {ex.Message}";
                IsErrorMessage = true;
            }
            finally
            {
                // This runs on every path: success, the missing-id early return, the missing-row
                // early return and an exception.
                IsLoading = false;
            }
        }

        private async Task HandleValidSubmit()
        {
            Message = null;
            IsErrorMessage = false;

            // These checks run before IsSaving is set and before any database access, so failing
            // them never disables the buttons.
            if (!CurrentUserId.HasValue)
            {
                Message = "Unable to identify the signed-in user.";
                IsErrorMessage = true;
                return;
            }

            // The model has no cross-field attribute, so the match check happens here. For
            // example, "secret1" and "secret2" stop with the mismatch message.
            if (Model.NewPassword != Model.ConfirmPassword)
            {
                Message = "New Password and Confirm New Password do not match.";
                IsErrorMessage = true;
                return;
            }

            // This compares the two typed strings only, not the stored hash. Typing "secret1" in
            // both the current and new fields is rejected here.
            if (Model.CurrentPassword == Model.NewPassword)
            {
                Message = "Your new password must be different from your current password.";
                IsErrorMessage = true;
                return;
            }

            // Every return inside the try below still reaches the finally block, which clears this
            // flag.
            IsSaving = true;

            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();

                // The entity is tracked here, unlike in LoadAccountAsync, so the PasswordHash
                // assignment below is picked up by SaveChangesAsync.
                var user = await db.AppUsers
                    .FirstOrDefaultAsync(x => x.UserId == CurrentUserId.Value);

                if (user is null)
                {
                    Message = "The signed-in user account could not be found.";
                    IsErrorMessage = true;
                    return;
                }

                // An inactive account is stopped before the password is verified, so no hash work
                // is done for it.
                if (!user.IsActive)
                {
                    Message = "This account is inactive and cannot change password.";
                    IsErrorMessage = true;
                    return;
                }

                // The typed current password is checked against the stored hash. Nothing is
                // written unless this check passes.
                var isCurrentPasswordValid = PasswordService.VerifyPassword(
                    Model.CurrentPassword,
                    user.PasswordHash);

                if (!isCurrentPasswordValid)
                {
                    Message = "The current password is incorrect.";
                    IsErrorMessage = true;
                    return;
                }

                // The hash is assigned before the save, so the new password only takes effect if
                // SaveChangesAsync succeeds.
                user.PasswordHash = PasswordService.HashPassword(Model.NewPassword);

                // If this throws, the catch block shows the error, and Model keeps the typed
                // values so the user can try again.
                await db.SaveChangesAsync();

                // Replacing the model clears all three password fields. EditForm makes a new
                // EditContext for the new model, which also drops any old validation messages.
                Model = new ChangePasswordInputModel();
                Message = "Your password was updated successfully.";
                IsErrorMessage = false;
            }
            catch (Exception ex)
            {
                Message = $"Failed to update password: {ex.Message}";
                IsErrorMessage = true;
            }
            finally
            {
                IsSaving = false;
            }
        }

        /// <summary>
        /// This clears the banner and the typed passwords; it does not reload the account details.
        /// </summary>
        private void ResetForm()
        {
            Message = null;
            IsErrorMessage = false;
            Model = new ChangePasswordInputModel();
        }

        /// <summary>
        /// Navigates to /settings; called by the Back to Settings button.
        /// </summary>
        private void GoBack()
        {
            Nav.NavigateTo("/settings");
        }

        /// <summary>
        /// Holds only what the user types. Data annotations check that each field is present and
        /// that the new password's length is valid, while the equality rules are checked in
        /// HandleValidSubmit.
        /// </summary>
        private sealed class ChangePasswordInputModel
        {
            [Required(ErrorMessage = "Current Password is required.")]
            public string CurrentPassword { get; set; } = string.Empty;

            /// <summary>
            /// The new password must be 6 to 100 characters: "abc12" fails, "abc123" passes.
            /// </summary>
            [Required(ErrorMessage = "New Password is required.")]
            [StringLength(100, MinimumLength = 6, ErrorMessage = "New Password must be at least 6 characters.")]
            public string NewPassword { get; set; } = string.Empty;

            /// <summary>
            /// Only a presence check is done here; whether it matches NewPassword is checked in
            /// HandleValidSubmit.
            /// </summary>
            [Required(ErrorMessage = "Confirm New Password is required.")]
            public string ConfirmPassword { get; set; } = string.Empty;
        }

        /// <summary>
        /// Returns the interactive server render mode for the class attribute above, so the page's
        /// event handlers run on the server over a live connection.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
