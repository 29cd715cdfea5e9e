/*
 * Renders the login page as a plain HTML form that posts to /login, not as an interactive
 * component. OnInitialized runs first and fills the antiforgery token and any error message.
 * BuildRenderTree then writes the page from fixed markup strings plus a few dynamic elements.
 * AddHiddenInput writes the hidden ReturnUrl and token fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ESP32_Controller.Components.Layout;
using ESP32_Controller.Data;

namespace ESP32_Controller.Components.Pages
{
    /// <summary>
    /// In ASP.NET Core, AllowAnonymous takes precedence over Authorize, so users who are not signed
    /// in can still reach this page.
    /// </summary>
    [Authorize]
    [AllowAnonymous]
    [Layout(typeof(LoginLayout))]
    [Route("/login")]
    public class Login : ComponentBase
    {
        /// <summary>
        /// Each markup constant below also contains this attribute name, so every rendered element
        /// carries it. Renaming it here means editing those strings too.
        /// </summary>
        private const string ScopeAttribute = "b-ajm9eia7t1";

        /// <summary>
        /// The markup constants are emitted verbatim through AddMarkupContent, so they are never
        /// diffed element by element and must stay well-formed HTML.
        /// </summary>
        private const string HeaderMarkup =
            "<div class=\"login-header\" b-ajm9eia7t1><img src=\"images/jallavan-logo.png\" alt=\"JallaVan\" class=\"login-logo\" b-ajm9eia7t1>\r\n" +
            "            <h1 class=\"product-title\" b-ajm9eia7t1>Home Automation Platform</h1>\r\n" +
            "            <p class=\"product-subtitle\" b-ajm9eia7t1>\r\n" +
            "                Sign in to manage your automation system and monitor status\r\n" +
            "            </p></div>\r\n\r\n        ";

        private const string UsernameLabelMarkup =
            "<label for=\"username\" b-ajm9eia7t1>Username or Email</label>\r\n                ";

        /// <summary>
        /// The password input has no value attribute, so a password is never written back into the
        /// page.
        /// </summary>
        private const string PasswordMarkup =
            "<div class=\"form-group\" b-ajm9eia7t1><label for=\"password\" b-ajm9eia7t1>Password</label>\r\n" +
            "                <input id=\"password\" name=\"Password\" type=\"password\" class=\"form-input\" b-ajm9eia7t1></div>\r\n\r\n            ";

        /// <summary>
        /// A checked box posts RememberMe=true. An unchecked box posts nothing for that field.
        /// </summary>
        private const string OptionsMarkup =
            "<div class=\"form-options\" b-ajm9eia7t1><label class=\"remember-me\" b-ajm9eia7t1><input type=\"checkbox\" name=\"RememberMe\" value=\"true\" b-ajm9eia7t1>\r\n" +
            "                    <span b-ajm9eia7t1>Remember me</span></label>\r\n\r\n" +
            "                <a href=\"/forgot-password\" class=\"forgot-link\" b-ajm9eia7t1>Forgot password?</a></div>\r\n\r\n            ";

        [Inject]
        private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

        [Inject]
        private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private IAntiforgery Antiforgery { get; set; } = default!;

        [SupplyParameterFromQuery(Name = "returnUrl")]
        private string? ReturnUrl { get; set; }

        [SupplyParameterFromQuery(Name = "error")]
        private string? Error { get; set; }

        private bool IsSigningIn;
        private LoginModel loginModel = new();
        private string Message = string.Empty;
        private string AntiforgeryToken = string.Empty;

        /// <summary>
        /// This runs before the first BuildRenderTree, so the token and message already exist when
        /// the form is written.
        /// </summary>
        protected override void OnInitialized()
        {
            // Create the antiforgery token for this request
            var ctx = HttpContextAccessor.HttpContext;
            if (ctx is not null)
            {
                // GetAndStoreTokens stores the cookie half of the pair on the response and returns
                // the request half for the hidden field. Without an HttpContext the field stays
                // empty.
                var tokens = Antiforgery.GetAndStoreTokens(ctx);
                AntiforgeryToken = tokens.RequestToken ?? string.Empty;
            }

            // The comparison ignores case, so both ?error=invalid and ?error=INVALID show the
            // message. Any other value shows nothing.
            if (string.Equals(Error, "invalid", StringComparison.OrdinalIgnoreCase))
                Message = "Incorrect username/email or password.";
        }

        /// <summary>
        /// The sequence numbers are fixed per call site so the renderer can match elements between
        /// renders. A new element needs numbers not already used in this method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, nameof(PageTitle.ChildContent),
                (RenderFragment)(title => title.AddContent(2, "Login")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            // Page and card wrappers
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "login-page");
            builder.AddAttribute(6, ScopeAttribute);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "login-card");
            builder.AddAttribute(9, ScopeAttribute);
            builder.AddMarkupContent(10, HeaderMarkup);

            // Sign-in form
            builder.OpenElement(11, "form");
            // The browser submits Username, Password, RememberMe, ReturnUrl and
            // __RequestVerificationToken as ordinary form fields.
            builder.AddAttribute(12, "method", "post");
            builder.AddAttribute(13, "action", "/login");
            builder.AddAttribute(14, ScopeAttribute);

            // AddHiddenInput uses five sequence numbers, from its start value up to start plus 4.
            // This call takes 15–19, so the next call starts at 21 after 20 is used for the
            // whitespace.
            AddHiddenInput(builder, 15, "ReturnUrl", ReturnUrl);
            builder.AddMarkupContent(20, "\r\n            ");
            // This is the default form field name that the antiforgery system reads the request
            // token from.
            AddHiddenInput(builder, 21, "__RequestVerificationToken", AntiforgeryToken);
            builder.AddMarkupContent(26, "\r\n\r\n            ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "form-group");
            builder.AddAttribute(29, ScopeAttribute);
            builder.AddMarkupContent(30, UsernameLabelMarkup);
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "id", "username");
            builder.AddAttribute(33, "name", "Username");
            builder.AddAttribute(34, "class", "form-input");
            builder.AddAttribute(35, "value", loginModel.Username);
            builder.AddAttribute(36, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n\r\n            ");

            builder.AddMarkupContent(38, PasswordMarkup);
            builder.AddMarkupContent(39, OptionsMarkup);

            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "submit");
            builder.AddAttribute(42, "class", "login-btn");
            builder.AddAttribute(43, "disabled", IsSigningIn);
            builder.AddAttribute(44, ScopeAttribute);
            builder.AddContent(45, IsSigningIn ? "SIGNING IN..." : "SIGN IN");
            builder.CloseElement();
            builder.CloseElement();

            // The message is added as text content, so it is HTML-encoded rather than parsed as
            // markup.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "login-message");
                builder.AddAttribute(48, ScopeAttribute);
                builder.AddContent(49, Message);
                builder.CloseElement();
            }

            // Closes the card and then the page wrapper, in reverse order of opening.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Callers must leave a gap of at least five sequence numbers after the value they pass, or
        /// the attributes collide with the caller's next sequence number.
        /// </summary>
        private static void AddHiddenInput(RenderTreeBuilder builder, int sequence, string name, string? value)
        {
            builder.OpenElement(sequence, "input");
            builder.AddAttribute(sequence + 1, "type", "hidden");
            builder.AddAttribute(sequence + 2, "name", name);
            builder.AddAttribute(sequence + 3, "value", value);
            builder.AddAttribute(sequence + 4, ScopeAttribute);
            builder.CloseElement();
        }

        /// <summary>
        /// The property names match the name attributes of the posted fields, and Required marks
        /// Username and Password for data-annotation validation.
        /// </summary>
        public class LoginModel
        {
            [Required] public string Username { get; set; } = string.Empty;
            [Required] public string Password { get; set; } = string.Empty;
            public bool RememberMe { get; set; }
        }
    }
}
