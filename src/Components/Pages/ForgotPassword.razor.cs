/*
 * Renders a password-reset request page that anyone can open without signing in. The page builds
 * its markup by hand, binds an email input to a private model, and offers a send button and a back
 * button. The send handler checks the address locally and then passes the trimmed address and the
 * app's base URI to the reset service. The handler then shows the service's message, or the
 * exception's message, in a success or error banner. A busy flag disables both buttons while the
 * request is pending.
 */
using ESP32_Controller.Components.Layout;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel.DataAnnotations;

namespace ESP32_Controller.Components.Pages
{
    /// <summary>
    /// AllowAnonymous overrides Authorize in ASP.NET Core, so the route stays reachable when the
    /// user is signed out.
    /// </summary>
    [Authorize]
    [AllowAnonymous]
    [Layout(typeof(LoginLayout))]
    [Route("/forgot-password")]
    [ForgotPassword.InteractiveServerRenderMode]
    public class ForgotPassword : ComponentBase
    {
        /// <summary>
        /// Each element gets this valueless attribute. It must stay identical to the token written
        /// inside the literal markup strings, or those elements would carry a different marker.
        /// </summary>
        private const string ScopeAttribute = "b-fqlqf9a26x";

        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private IPasswordResetService PasswordResetService { get; set; } = null!;

        private readonly ForgotPasswordInputModel Model = new();

        private string Message = string.Empty;
        private bool IsBusy;
        private bool IsError;

        /// <summary>
        /// Sequence numbers are fixed per source position so the renderer can diff trees. Adding
        /// elements needs fresh numbers that are not reused.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Forgot Password")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "forgot-page");
            builder.AddAttribute(6, ScopeAttribute);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "forgot-card");
            builder.AddAttribute(9, ScopeAttribute);
            builder.AddMarkupContent(10,
                "<div class=\"forgot-header\" b-fqlqf9a26x><div class=\"forgot-icon\" b-fqlqf9a26x>ESP</div>\r\n" +
                "            <h1 b-fqlqf9a26x>Forgot Password</h1>\r\n" +
                "            <p b-fqlqf9a26x>Enter your email address and we’ll send you a password reset link.</p></div>");

            // The banner is omitted entirely while Message is blank. IsError picks the error or
            // success class.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "forgot-message " + (IsError ? "error-message" : "success-message"));
                builder.AddAttribute(13, ScopeAttribute);
                builder.AddContent(14, Message);
                builder.CloseElement();
            }

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "form-group");
            builder.AddAttribute(17, ScopeAttribute);
            builder.AddMarkupContent(18, "<label for=\"email\" b-fqlqf9a26x>Email Address</label>\r\n            ");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "id", "email");
            builder.AddAttribute(21, "class", "form-input");
            builder.AddAttribute(22, "autocomplete", "email");
            // This is a two-way binding. The value attribute is formatted from Model.Email, and
            // every input event writes the typed text back.
            builder.AddAttribute(23, "value", BindConverter.FormatValue(Model.Email, culture: null));
            builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => Model.Email = value, Model.Email, culture: null));
            // This tells the renderer that the oninput binder updates the value attribute, so it
            // does not overwrite what the user is typing.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(25, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n\r\n        ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "action-row");
            builder.AddAttribute(29, ScopeAttribute);

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "send-btn");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendResetAsync));
            // Both buttons use the same flag, so neither can fire a second request or leave the
            // page mid-send.
            builder.AddAttribute(34, "disabled", IsBusy);
            builder.AddAttribute(35, ScopeAttribute);
            builder.AddContent(36, IsBusy ? "SENDING..." : "SEND RESET LINK");
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n\r\n            ");

            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "class", "back-btn");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLogin));
            builder.AddAttribute(42, "disabled", IsBusy);
            builder.AddAttribute(43, ScopeAttribute);
            builder.AddMarkupContent(44, "\r\n                Back to Login\r\n            ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The callback is bound to this component, so Blazor re-renders when the handler first
        /// awaits and again when it finishes. That first render shows SENDING... while the service
        /// runs.
        /// </summary>
        private async Task SendResetAsync()
        {
            // The old banner is cleared first, so a failed check never leaves a stale success
            // message on screen.
            Message = string.Empty;
            IsError = false;

            if (string.IsNullOrWhiteSpace(Model.Email))
            {
                Message = "Enter your email address.";
                IsError = true;
                return;
            }

            var emailValidator = new EmailAddressAttribute();
            if (!emailValidator.IsValid(Model.Email.Trim()))
            {
                Message = "Enter a valid email address.";
                IsError = true;
                return;
            }

            IsBusy = true;

            try
            {
                // NavigationManager's BaseUri ends with a slash, and the slash is removed before
                // the base is handed to the service.
                var baseUrl = Nav.BaseUri.TrimEnd('/');
                var result = await PasswordResetService.SendResetEmailAsync(Model.Email.Trim(), baseUrl);

                Message = result.Message;
                IsError = !result.Success;
            }
            catch (Exception ex)
            {
                // Any exception from the service becomes an error banner instead of escaping the
                // event handler.
                Message = $"Failed to send reset email: {ex.Message}";
                IsError = true;
            }
            finally
            {
                // This runs on success and failure alike, so the buttons re-enable. The explicit
                // re-render is dispatched through the component's synchronization context.
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private void GoToLogin()
        {
            // With forceLoad false, the navigation stays client-side instead of reloading the page
            // from the server.
            Nav.NavigateTo("/login", forceLoad: false);
        }

        /// <summary>
        /// The email starts as an empty string, so the first validation reports the blank-field
        /// message.
        /// </summary>
        private sealed class ForgotPasswordInputModel
        {
            public string Email { get; set; } = string.Empty;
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
}
