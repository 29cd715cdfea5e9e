/*
 * Renders the password-reset page for a token taken from the query string and submits a new
 * password for it. OnParametersSet marks the token invalid when it is blank. BuildRenderTree then
 * shows either a request-new-link button or the two password inputs with their action buttons.
 * Typing flows through the binders from AddPasswordField into the private input model. The reset
 * button runs ResetPasswordAsync, which checks the token and both passwords locally before calling
 * the injected reset service, and Message, IsError and IsBusy carry the outcome and progress into
 * the next render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ESP32_Controller.Components.Layout;
using ESP32_Controller.Services;

namespace ESP32_Controller.Components.Pages;

[AllowAnonymous]
[Authorize]
[Layout(typeof(LoginLayout))]
[Route("/reset-password")]
[ResetPassword.InteractiveServerRenderMode]
public class ResetPassword : ComponentBase
{
    /// <summary>
    /// Filled from the token query value, e.g. /reset-password?token=abc gives "abc"; it stays null
    /// when the query has no token, and OnParametersSet then treats the link as invalid.
    /// </summary>
    [SupplyParameterFromQuery(Name = "token")]
    public string? Token { get; set; }

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private IPasswordResetService PasswordResetService { get; set; } = default!;

    /// <summary>
    /// Holds the two typed passwords; the oninput binders write into it on every keystroke, so
    /// ResetPasswordAsync reads the latest text without any form submit.
    /// </summary>
    private ResetPasswordInputModel Model = new();
    /// <summary>
    /// Feedback shown above the form; IsError picks the error or success style, and an empty or
    /// whitespace value hides the box.
    /// </summary>
    private string Message = string.Empty;
    /// <summary>
    /// True while the service call is awaited; it disables both buttons and switches the reset
    /// label to RESETTING... for that time.
    /// </summary>
    private bool IsBusy;
    private bool IsError;
    /// <summary>
    /// Records whether the last service call reported success.
    /// </summary>
    private bool IsComplete;
    /// <summary>
    /// Selects the invalid-link branch in place of the form; it is set from the token on each
    /// parameter update and again when a submit finds the token blank.
    /// </summary>
    private bool TokenInvalid;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, "Reset Password")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "reset-page");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "reset-card");

        // Static header text is added as one raw-markup frame, so it is inserted unescaped and not
        // diffed element by element.
        builder.AddMarkupContent(7,
            "<div class=\"reset-header\"><div class=\"reset-icon\">ESP</div>" +
            "<h1>Reset Password</h1>" +
            "<p>Enter your new password below to complete the reset.</p></div>");

        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "reset-message " + (IsError ? "error-message" : "success-message"));
            builder.AddContent(10, Message);
            builder.CloseElement();
        }

        if (TokenInvalid)
        {
            builder.AddMarkupContent(11, "<div class=\"token-invalid-box\">This reset link is missing or invalid.</div>");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "action-row");

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "back-btn");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToForgotPassword));
            builder.AddContent(18, "Request New Reset Link");
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            // Each field sits in its own region because AddPasswordField restarts its sequence
            // numbers at 0; a region gives those numbers a separate scope, so the two calls
            // neither collide with each other nor with the surrounding frames.
            builder.OpenRegion(19);
            AddPasswordField(builder, "password", "New Password", Model.NewPassword, value => Model.NewPassword = value);
            builder.CloseRegion();

            builder.OpenRegion(20);
            AddPasswordField(builder, "confirmPassword", "Confirm New Password", Model.ConfirmPassword, value => Model.ConfirmPassword = value);
            builder.CloseRegion();

            builder.AddMarkupContent(21, "<div class=\"password-hint\">Use at least 8 characters.</div>");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "action-row");

            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "reset-btn");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPasswordAsync));
            // A bool value makes the renderer emit disabled only when IsBusy is true and omit the
            // attribute when it is false.
            builder.AddAttribute(28, "disabled", IsBusy);
            builder.AddContent(29, IsBusy ? "RESETTING..." : "RESET PASSWORD");
            builder.CloseElement();

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "back-btn");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLogin));
            builder.AddAttribute(34, "disabled", IsBusy);
            builder.AddContent(35, "Back to Login");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a labelled password input with two-way binding: the current value is formatted into
    /// the value attribute, and each input event passes the new text to setValue. Sequence numbers
    /// start at 0, so every call needs its own region.
    /// </summary>
    private void AddPasswordField(RenderTreeBuilder builder, string id, string label, string value, Action<string> setValue)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddContent(4, label);
        builder.CloseElement();

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "id", id);
        builder.AddAttribute(7, "type", "password");
        builder.AddAttribute(8, "class", "form-input");
        builder.AddAttribute(9, "autocomplete", "new-password");
        builder.AddAttribute(10, "value", BindConverter.FormatValue(value));
        // The binder turns each input event's text into a call to setValue, which is how typing
        // reaches the model.
        builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, setValue, value));
        // Marks value as updated by this event, so a later render keeps the browser's current text
        // instead of treating it as a changed attribute.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on first load and on every parameter change, so a new token value is re-evaluated; a
    /// whitespace-only token counts as missing.
    /// </summary>
    protected override void OnParametersSet()
    {
        TokenInvalid = string.IsNullOrWhiteSpace(Token);
    }

    /// <summary>
    /// Validates in a fixed order and stops at the first failure: token, non-blank password,
    /// length, confirmation present, exact match. For example "abc1234" (7 characters) stops at the
    /// length check, and "Secret12" against "secret12" fails the ordinal comparison because case
    /// differs. The service is called only after every check passes.
    /// </summary>
    private async Task ResetPasswordAsync()
    {
        // Clearing the previous outcome first keeps a stale success or error from showing beside
        // the new result.
        Message = string.Empty;
        IsError = false;

        if (string.IsNullOrWhiteSpace(Token))
        {
            Message = "This reset link is invalid.";
            IsError = true;
            // Also switches the view to the invalid-link branch on the next render.
            TokenInvalid = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(Model.NewPassword))
        {
            Message = "Enter a new password.";
            IsError = true;
            return;
        }

        // A password of only spaces was already rejected above, so this counts the characters of a
        // non-blank value against the 8 that the hint text states.
        if (Model.NewPassword.Length < 8)
        {
            Message = "Password must be at least 8 characters long.";
            IsError = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(Model.ConfirmPassword))
        {
            Message = "Confirm your new password.";
            IsError = true;
            return;
        }

        if (!string.Equals(Model.NewPassword, Model.ConfirmPassword, StringComparison.Ordinal))
        {
            Message = "Passwords do not match.";
            IsError = true;
            return;
        }

        IsBusy = true;

        try
        {
            // The service returns a success flag and a message, and that message is shown as-is in
            // both cases.
            var (success, resultMessage) = await PasswordResetService.ResetPasswordAsync(Token, Model.NewPassword);

            Message = resultMessage;
            IsError = !success;
            IsComplete = success;
        }
        catch (Exception ex)
        {
            // An exception from the service becomes a visible error instead of escaping the click
            // handler.
            Message = $"Password reset failed: {ex.Message}";
            IsError = true;
        }
        finally
        {
            // Runs on every path, so the buttons re-enable even after an exception; the render is
            // requested through InvokeAsync to show the result.
            IsBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void GoToLogin()
    {
        // forceLoad false keeps navigation inside the running app instead of reloading the whole
        // page.
        Nav.NavigateTo("/login", forceLoad: false);
    }

    private void GoToForgotPassword()
    {
        Nav.NavigateTo("/forgot-password", forceLoad: false);
    }

    /// <summary>
    /// Both inputs start as empty strings rather than null, so the first validation pass sees blank
    /// text.
    /// </summary>
    private sealed class ResetPasswordInputModel
    {
        public string NewPassword { get; set; } = string.Empty;

        public string ConfirmPassword { get; set; } = string.Empty;
    }

    /// <summary>
    /// Nested attribute that gives this page interactive server rendering, which its click
    /// and input handlers need.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
