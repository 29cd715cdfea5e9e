/*
 * Renders and runs a server-side settings page for outgoing email and the web server port. On
 * start it reads the single email settings row from the database and the port from a JSON runtime
 * settings file into an editable input model, keeping a copy as the reset point. Inputs bind
 * two-way to that model; Save checks it, writes the row back and rewrites the port file, while
 * Send Test Email saves the same way and then asks the email service to mail the notification
 * mailbox. A shared message string and busy flags drive what the render tree shows and which
 * buttons are disabled.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace ESP32_Controller.Components.Pages
{
    /// <summary>
    /// Both attributes apply, so a user must be signed in and also pass the "ManageSettings" policy
    /// to reach the page.
    /// </summary>
    [Authorize]
    [Authorize(Policy = "ManageSettings")]
    [Route("/settings/email-settings")]
    [InteractiveServerMode]
    public class EmailSettings : ComponentBase
    {
        /// <summary>
        /// Sends the test email after a successful save; its result carries a Success flag and a
        /// Message used for the banner.
        /// </summary>
        [Inject] private IEmailService EmailService { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        /// <summary>
        /// A factory rather than a single context, so each load or save opens its own short-lived
        /// context and disposes it at the end of that operation.
        /// </summary>
        [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
        /// <summary>
        /// Supplies "RuntimeSettingsPath", the JSON file that holds the web port both for reading
        /// and for writing.
        /// </summary>
        [Inject] private IConfiguration Configuration { get; set; } = default!;

        /// <summary>
        /// Editable copy of the settings that the form binds to. It is kept apart from the database
        /// entity so edits stay in memory until Save, and so WebPort, which is stored in a file
        /// rather than the row, can sit next to the database fields.
        /// </summary>
        private sealed class EmailSettingsInputModel
        {
            /// <summary>
            /// Primary key of the row that was loaded; SaveSettingsAsync uses it to find the same
            /// row again. It stays 0 when no row was found.
            /// </summary>
            public int EmailSettingsId { get; set; }
            public string SmtpHost { get; set; } = string.Empty;
            /// <summary>
            /// The defaults below are used when no row exists or loading fails, and they match the
            /// Gmail recommendation shown in the info panel (port 587, STARTTLS, app password).
            /// </summary>
            public int SmtpPort { get; set; } = 587;
            public string EncryptionMode { get; set; } = "StartTls";
            public string AuthMode { get; set; } = "AppPassword";
            public string SenderName { get; set; } = "A-HAP";
            public string SenderEmail { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
            /// <summary>
            /// The SMTP password or app password. The save writes it exactly as typed, without
            /// trimming, unlike the other text fields.
            /// </summary>
            public string Secret { get; set; } = string.Empty;
            public bool IsEnabled { get; set; }
            public string NotificationEmail { get; set; } = string.Empty;
            /// <summary>
            /// Not a database column; it is read from and written to the runtime settings file, and
            /// 5233 is the same fallback that LoadPortFromFile returns.
            /// </summary>
            public int WebPort { get; set; } = 5233;
        }

        /// <summary>
        /// Private render-mode attribute that reports InteractiveServer, so the component can
        /// choose its own render mode through an attribute on the class.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }

        /// <summary>
        /// Bound to the inputs. The code replaces it with a new instance on load and reset instead
        /// of mutating it in place.
        /// </summary>
        private EmailSettingsInputModel Model = new();
        /// <summary>
        /// Snapshot of the last successful load or save. ResetForm copies it back into Model, so
        /// Reset never restores edits that failed to save.
        /// </summary>
        private EmailSettingsInputModel OriginalModel = new();

        private bool IsLoading = true;
        private bool IsSaving;
        private bool IsSendingTest;
        /// <summary>
        /// Chooses the banner style: true gives the "error-message" class, false gives
        /// "success-message".
        /// </summary>
        private bool IsErrorMessage;
        /// <summary>
        /// The banner shows only when this is non-blank. Each action sets it to null first so an
        /// old message does not linger.
        /// </summary>
        private string? Message;

        /// <summary>
        /// True while either operation runs; it disables all three action buttons so a save and a
        /// test cannot overlap.
        /// </summary>
        private bool Busy => IsSaving || IsSendingTest;

        /// <summary>
        /// Any AuthMode other than exactly "AppPassword", including "Password", gives the label
        /// "SMTP Password".
        /// </summary>
        private string SecretLabel =>
            Model.AuthMode == "AppPassword"
                ? "App Password"
                : "SMTP Password";

        /// <summary>
        /// Lets a select element, which binds strings, drive the boolean IsEnabled. The getter
        /// emits "true" or "false" to match the option values.
        /// </summary>
        private string IsEnabledString
        {
            get => Model.IsEnabled ? "true" : "false";
            // Compares without regard to case, so "True" or "TRUE" enables sending, and any other
            // text, including an empty string, disables it.
            set => Model.IsEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the page by hand with fixed sequence numbers. Each number names a source
        /// position, so the renderer can diff one render against the next; keep the numbers
        /// constant and unique when adding elements.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Email & Network Settings")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "email-settings-page");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "email-settings-card");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "header");
            // Static markup for the breadcrumb and heading, added once as raw HTML because none of
            // it depends on component state.
            builder.AddMarkupContent(9,
                "<div>" +
                "<div class=\"breadcrumb\"><a href=\"/\">Home</a> <span class=\"sep\">›</span> " +
                "<a href=\"/settings\">Settings</a> <span class=\"sep\">›</span> " +
                "<span>Email & Network Settings</span></div>" +
                "<h1>Email & Network Settings</h1>" +
                "<p class=\"subtitle\">Configure SMTP settings for emails and the web server port used by the application.</p>" +
                "</div>");

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "back-btn");
            // Navigates back to the settings index in code, without a form submit.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddContent(14, "Back to Settings");
            builder.CloseElement();
            builder.CloseElement();

            // The message banner comes before the form and is also shown while loading, so a load
            // failure stays visible.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "message " + (IsErrorMessage ? "error-message" : "success-message"));
                builder.AddContent(17, Message);
                builder.CloseElement();
            }

            // The form appears only after LoadSettingsAsync clears IsLoading, so no input is bound
            // to defaults that the load would then overwrite.
            if (IsLoading)
            {
                builder.AddMarkupContent(18, "<div class=\"message\">Loading settings...</div>");
            }
            else
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "details-grid");

                // SMTP host
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "detail-box");
                builder.AddMarkupContent(23, "<label for=\"smtpHost\">SMTP Host</label>");
                builder.OpenElement(24, "input");
                builder.AddAttribute(25, "id", "smtpHost");
                builder.AddAttribute(26, "class", "form-input");
                builder.AddAttribute(27, "autocomplete", "off");
                // Each input pairs a formatted value attribute with an onchange binder; the model
                // updates only when the field loses focus or commits, not on every keystroke.
                builder.AddAttribute(28, "value", BindConverter.FormatValue(Model.SmtpHost));
                builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Model.SmtpHost = value, Model.SmtpHost));
                // Tells the renderer that the onchange binder updates "value", so the browser's
                // current value is treated as the source and is not clobbered by a re-render.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // SMTP port
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "detail-box");
                builder.AddMarkupContent(32, "<label for=\"smtpPort\">SMTP Port</label>");
                builder.OpenElement(33, "input");
                builder.AddAttribute(34, "id", "smtpPort");
                builder.AddAttribute(35, "class", "form-input");
                builder.AddAttribute(36, "type", "number");
                builder.AddAttribute(37, "autocomplete", "off");
                // Invariant culture keeps the number formatted and parsed the same way on every
                // server locale, so 587 round-trips as "587".
                builder.AddAttribute(38, "value", BindConverter.FormatValue(Model.SmtpPort, CultureInfo.InvariantCulture));
                builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => Model.SmtpPort = value, Model.SmtpPort, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // Encryption mode
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "detail-box");
                builder.AddMarkupContent(42, "<label for=\"encryptionMode\">Encryption Mode</label>");
                builder.OpenElement(43, "select");
                builder.AddAttribute(44, "id", "encryptionMode");
                builder.AddAttribute(45, "class", "form-select");
                // The select's value must match one of the option values below, "None", "SslTls"
                // or "StartTls"; a stored value that matches none of them leaves the select
                // showing no valid choice.
                builder.AddAttribute(46, "value", BindConverter.FormatValue(Model.EncryptionMode));
                builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Model.EncryptionMode = value, Model.EncryptionMode));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(48, "option");
                builder.AddAttribute(49, "value", "None");
                builder.AddContent(50, "None");
                builder.CloseElement();
                builder.OpenElement(51, "option");
                builder.AddAttribute(52, "value", "SslTls");
                builder.AddContent(53, "SSL/TLS");
                builder.CloseElement();
                builder.OpenElement(54, "option");
                builder.AddAttribute(55, "value", "StartTls");
                builder.AddContent(56, "STARTTLS");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Authentication mode
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "detail-box");
                builder.AddMarkupContent(59, "<label for=\"authMode\">Authentication Mode</label>");
                builder.OpenElement(60, "select");
                builder.AddAttribute(61, "id", "authMode");
                builder.AddAttribute(62, "class", "form-select");
                // Changing this select re-renders the page, which also changes SecretLabel on the
                // secret field below.
                builder.AddAttribute(63, "value", BindConverter.FormatValue(Model.AuthMode));
                builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Model.AuthMode = value, Model.AuthMode));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(65, "option");
                builder.AddAttribute(66, "value", "Password");
                builder.AddContent(67, "Password");
                builder.CloseElement();
                builder.OpenElement(68, "option");
                builder.AddAttribute(69, "value", "AppPassword");
                builder.AddContent(70, "App Password");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Sender name
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "detail-box");
                builder.AddMarkupContent(73, "<label for=\"senderName\">Sender Name</label>");
                builder.OpenElement(74, "input");
                builder.AddAttribute(75, "id", "senderName");
                builder.AddAttribute(76, "class", "form-input");
                builder.AddAttribute(77, "autocomplete", "off");
                builder.AddAttribute(78, "value", BindConverter.FormatValue(Model.SenderName));
                builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Model.SenderName = value, Model.SenderName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // Sender email
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "detail-box");
                builder.AddMarkupContent(82, "<label for=\"senderEmail\">Sender Email</label>");
                builder.OpenElement(83, "input");
                builder.AddAttribute(84, "id", "senderEmail");
                builder.AddAttribute(85, "class", "form-input");
                builder.AddAttribute(86, "autocomplete", "off");
                builder.AddAttribute(87, "value", BindConverter.FormatValue(Model.SenderEmail));
                builder.AddAttribute(88, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Model.SenderEmail = value, Model.SenderEmail));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // SMTP username
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "detail-box");
                builder.AddMarkupContent(91, "<label for=\"username\">SMTP Username</label>");
                builder.OpenElement(92, "input");
                builder.AddAttribute(93, "id", "username");
                builder.AddAttribute(94, "class", "form-input");
                builder.AddAttribute(95, "autocomplete", "off");
                builder.AddAttribute(96, "value", BindConverter.FormatValue(Model.Username));
                builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Model.Username = value, Model.Username));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // Password / app password
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "detail-box");
                builder.OpenElement(100, "label");
                builder.AddAttribute(101, "for", "secret");
                builder.AddContent(102, SecretLabel);
                builder.CloseElement();
                builder.OpenElement(103, "input");
                builder.AddAttribute(104, "id", "secret");
                builder.AddAttribute(105, "type", "password");
                builder.AddAttribute(106, "class", "form-input");
                // The value "new-password" asks the browser not to autofill a saved login password
                // into this field.
                builder.AddAttribute(107, "autocomplete", "new-password");
                builder.AddAttribute(108, "value", BindConverter.FormatValue(Model.Secret));
                builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Model.Secret = value, Model.Secret));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                // Email sending enabled
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "detail-box");
                builder.AddMarkupContent(112, "<label for=\"isEnabled\">Email Sending</label>");
                builder.OpenElement(113, "select");
                builder.AddAttribute(114, "id", "isEnabled");
                builder.AddAttribute(115, "class", "form-select");
                // Binds through IsEnabledString, not the boolean itself, so the "true"/"false"
                // option values convert both ways.
                builder.AddAttribute(116, "value", BindConverter.FormatValue(IsEnabledString));
                builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => IsEnabledString = value, IsEnabledString));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(118, "option");
                builder.AddAttribute(119, "value", "true");
                builder.AddContent(120, "Enabled");
                builder.CloseElement();
                builder.OpenElement(121, "option");
                builder.AddAttribute(122, "value", "false");
                builder.AddContent(123, "Disabled");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Notification mailbox
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "detail-box");
                builder.AddMarkupContent(126, "<label for=\"notificationEmail\">Test / Notification Mailbox</label>");
                builder.OpenElement(127, "input");
                builder.AddAttribute(128, "id", "notificationEmail");
                builder.AddAttribute(129, "class", "form-input");
                builder.AddAttribute(130, "autocomplete", "off");
                builder.AddAttribute(131, "value", BindConverter.FormatValue(Model.NotificationEmail));
                builder.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Model.NotificationEmail = value, Model.NotificationEmail));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // This one address serves both the test button and role online/offline alerts;
                // validation lets it be blank, but the test path requires it.
                builder.AddMarkupContent(133, "<div class=\"field-hint\">Used for Send Test Email and role online/offline alerts.</div>");
                builder.CloseElement();

                // Web server port
                builder.OpenElement(134, "div");
                builder.AddAttribute(135, "class", "detail-box");
                builder.AddMarkupContent(136, "<label for=\"webPort\">Web Server Port</label>");
                builder.OpenElement(137, "input");
                builder.AddAttribute(138, "id", "webPort");
                builder.AddAttribute(139, "class", "form-input");
                builder.AddAttribute(140, "type", "number");
                builder.AddAttribute(141, "autocomplete", "off");
                builder.AddAttribute(142, "value", BindConverter.FormatValue(Model.WebPort, CultureInfo.InvariantCulture));
                // The port is only kept in the model here; it reaches the file only when a save
                // succeeds.
                builder.AddAttribute(143, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => Model.WebPort = value, Model.WebPort, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(144, "<div class=\"field-hint\">Restart the application after changing this port.</div>");
                builder.CloseElement();

                builder.CloseElement();

                builder.AddMarkupContent(145,
                    "<div class=\"info-panel\" style=\"margin-bottom: 18px;\">" +
                    "<div><strong>Recommended for Gmail:</strong> smtp.gmail.com / port 587 / STARTTLS / App Password</div>" +
                    "<div>Use the full Gmail address as both Sender Email and SMTP Username.</div>" +
                    "<div style=\"margin-top: 8px;\"><strong>Notification Mailbox:</strong> This is used for both test emails and role status alerts.</div>" +
                    "<div style=\"margin-top: 8px;\"><strong>Web Port:</strong> This is read on application startup, so a restart is required after changing it.</div>" +
                    "</div>");

                builder.OpenElement(146, "div");
                builder.AddAttribute(147, "class", "action-row");

                builder.OpenElement(148, "button");
                builder.AddAttribute(149, "type", "button");
                builder.AddAttribute(150, "class", "save-btn");
                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveClickedAsync));
                // Both buttons are disabled while Busy, so a second click during a save or test
                // cannot start another operation.
                builder.AddAttribute(152, "disabled", Busy);
                builder.AddContent(153, IsSaving ? "Saving..." : "Save Settings");
                builder.CloseElement();

                builder.OpenElement(154, "button");
                builder.AddAttribute(155, "type", "button");
                builder.AddAttribute(156, "class", "test-btn");
                // The test button always saves first, so the email service sends using the values
                // currently on screen.
                builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAndSendTestEmailAsync));
                builder.AddAttribute(158, "disabled", Busy);
                builder.AddContent(159, IsSendingTest ? "Sending Test..." : "Send Test Email");
                builder.CloseElement();

                builder.OpenElement(160, "button");
                builder.AddAttribute(161, "type", "button");
                builder.AddAttribute(162, "class", "reset-btn");
                // Reset runs synchronously and touches neither the database nor the file; it only
                // restores the in-memory snapshot.
                builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
                builder.AddAttribute(164, "disabled", Busy);
                builder.AddContent(165, "Reset");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Loading runs before the first interactive render completes, and the "Loading
        /// settings..." placeholder covers the gap.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadSettingsAsync();
        }

        /// <summary>
        /// Fills Model and OriginalModel from the database row plus the port file. On every path it
        /// ends with a usable model and IsLoading false, so the form can always render after this
        /// call.
        /// </summary>
        private async Task LoadSettingsAsync()
        {
            IsLoading = true;
            Message = null;
            IsErrorMessage = false;

            try
            {
                // Opens a fresh context for this read only; await using disposes it when the
                // method leaves the try block.
                await using var db = await DbFactory.CreateDbContextAsync();

                // No tracking is needed because the entity is copied into the input model and
                // never saved from this context. The query takes whichever row comes first, with
                // no filter or order.
                var settings = await db.EmailSettings
                    .AsNoTracking()
                    .FirstOrDefaultAsync();

                // With no row, the form still shows defaults and the file port, with an error
                // banner. EmailSettingsId stays 0, so a later save looks for a row with id 0.
                if (settings is null)
                {
                    Model = new EmailSettingsInputModel
                    {
                        WebPort = LoadPortFromFile()
                    };
                    OriginalModel = Clone(Model);

                    Message = "Email settings record not found.";
                    IsErrorMessage = true;
                    return;
                }

                // Nulls become empty strings, and blank EncryptionMode or AuthMode fall back to
                // "StartTls" or "AppPassword", so the bound selects always get a known option
                // value.
                Model = new EmailSettingsInputModel
                {
                    EmailSettingsId = settings.EmailSettingsId,
                    SmtpHost = settings.SmtpHost ?? string.Empty,
                    SmtpPort = settings.SmtpPort,
                    EncryptionMode = string.IsNullOrWhiteSpace(settings.EncryptionMode) ? "StartTls" : settings.EncryptionMode,
                    AuthMode = string.IsNullOrWhiteSpace(settings.AuthMode) ? "AppPassword" : settings.AuthMode,
                    SenderName = settings.SenderName ?? string.Empty,
                    SenderEmail = settings.SenderEmail ?? string.Empty,
                    Username = settings.Username ?? string.Empty,
                    Secret = settings.Secret ?? string.Empty,
                    IsEnabled = settings.IsEnabled,
                    NotificationEmail = settings.NotificationEmail ?? string.Empty,
                    WebPort = LoadPortFromFile()
                };

                // Taken after the model is fully built, so Reset returns to exactly what was
                // loaded.
                OriginalModel = Clone(Model);
            }
            catch (Exception ex)
            {
                // Any failure in the database read lands here; the exception text goes into the
                // banner and the form falls back to defaults so the page stays usable.
                Message = "Failed to load settings: " + ex.Message;
                IsErrorMessage = true;

                Model = new EmailSettingsInputModel
                {
                    WebPort = LoadPortFromFile()
                };
                OriginalModel = Clone(Model);
            }
            finally
            {
                // Runs on every path, including the early return for a missing row, so the form
                // never stays stuck on "Loading settings...".
                IsLoading = false;
            }
        }

        /// <summary>
        /// Plain save: validate, then persist with a success banner. Validation failures return
        /// before anything is written.
        /// </summary>
        private async Task SaveClickedAsync()
        {
            Message = null;
            IsErrorMessage = false;

            var validationError = ValidateModel();
            if (validationError is not null)
            {
                Message = validationError;
                IsErrorMessage = true;
                return;
            }

            // The success text comes from SaveSettingsAsync itself; on failure that method sets
            // the error banner.
            await SaveSettingsAsync(showSuccessMessage: true);
        }

        /// <summary>
        /// Validates, checks the notification mailbox, saves, then sends a test email to that
        /// mailbox. Its test flag stays true for the whole save-and-send, so the test button shows
        /// "Sending Test..." even after the save's own busy flag clears.
        /// </summary>
        private async Task SaveAndSendTestEmailAsync()
        {
            Message = null;
            IsErrorMessage = false;

            var validationError = ValidateModel();
            if (validationError is not null)
            {
                Message = validationError;
                IsErrorMessage = true;
                return;
            }

            // ValidateModel accepts a blank mailbox, but a test needs a recipient, so blank is
            // rejected here.
            if (string.IsNullOrWhiteSpace(Model.NotificationEmail))
            {
                Message = "Enter a test / notification mailbox first.";
                IsErrorMessage = true;
                return;
            }

            // The mailbox is trimmed before checking and before sending, so leading or trailing
            // spaces do not make it invalid.
            if (!new EmailAddressAttribute().IsValid(Model.NotificationEmail.Trim()))
            {
                Message = "Enter a valid test / notification mailbox.";
                IsErrorMessage = true;
                return;
            }

            IsSendingTest = true;

            try
            {
                // Saving with no success banner leaves Message null, so the final banner reports
                // only the test result. If the save fails, its error message stays and no email is
                // sent; the finally block still runs.
                var saved = await SaveSettingsAsync(showSuccessMessage: false);
                if (!saved)
                    return;

                var targetEmail = Model.NotificationEmail.Trim();
                // Sends after the save has committed, so the email service sees the same values
                // that were just written.
                var result = await EmailService.SendTestEmailAsync(targetEmail);

                Message = result.Success
                    ? $"Test email sent successfully to {targetEmail}."
                    : "Test email failed: " + result.Message;

                IsErrorMessage = !result.Success;
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown by the send, so they appear as an error banner and do
                // not break the page.
                Message = "Test email failed: " + ex.Message;
                IsErrorMessage = true;
            }
            finally
            {
                IsSendingTest = false;
                // Renders the cleared flag and final message from within the component's context,
                // so the buttons re-enable.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Returns the first failing rule as a user-facing message, or null when everything passes.
        /// Checks run in form order, so the first invalid field is the one reported.
        /// </summary>
        private string? ValidateModel()
        {
            if (string.IsNullOrWhiteSpace(Model.SmtpHost))
                return "SMTP Host is required.";

            // Ports must be 1 to 65535: 0 or 70000 fail here, while 587 passes.
            if (Model.SmtpPort < 1 || Model.SmtpPort > 65535)
                return "Enter a valid SMTP port.";

            if (string.IsNullOrWhiteSpace(Model.EncryptionMode))
                return "Encryption Mode is required.";

            if (string.IsNullOrWhiteSpace(Model.AuthMode))
                return "Authentication Mode is required.";

            if (string.IsNullOrWhiteSpace(Model.SenderName))
                return "Sender Name is required.";

            if (string.IsNullOrWhiteSpace(Model.SenderEmail))
                return "Sender Email is required.";

            // Checked after the blank test, so Trim never sees a null value and whitespace around
            // an address does not fail it.
            if (!new EmailAddressAttribute().IsValid(Model.SenderEmail.Trim()))
                return "Enter a valid sender email address.";

            if (string.IsNullOrWhiteSpace(Model.Username))
                return "SMTP Username is required.";

            // Whitespace-only counts as missing even though a valid secret is saved untrimmed.
            if (string.IsNullOrWhiteSpace(Model.Secret))
                return "SMTP Password / App Password is required.";

            // Optional field: it is checked only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(Model.NotificationEmail) &&
                !new EmailAddressAttribute().IsValid(Model.NotificationEmail.Trim()))
            {
                return "Enter a valid test / notification mailbox.";
            }

            // Uses the same 1 to 65535 range that LoadPortFromFile accepts when it reads the port
            // back.
            if (Model.WebPort < 1 || Model.WebPort > 65535)
                return "Enter a valid web server port.";

            return null;
        }

        /// <summary>
        /// Writes the model to the database row and the port to the file, and returns true only if
        /// both succeed. Callers must validate first, because this method trims without null checks
        /// and writes whatever it is given.
        /// </summary>
        private async Task<bool> SaveSettingsAsync(bool showSuccessMessage)
        {
            Message = null;
            IsErrorMessage = false;
            // Disables the buttons; when called from the test path, IsSendingTest is already set
            // too.
            IsSaving = true;

            try
            {
                await using var db = await DbFactory.CreateDbContextAsync();

                // Loaded with tracking so that the property assignments below are detected and
                // written by SaveChangesAsync.
                var settings = await db.EmailSettings
                    .FirstOrDefaultAsync(x => x.EmailSettingsId == Model.EmailSettingsId);

                // Happens when no row exists or the row with the loaded id has since been removed;
                // nothing is written, the port file included.
                if (settings is null)
                {
                    Message = "Email settings record not found.";
                    IsErrorMessage = true;
                    return false;
                }

                // Text fields are trimmed on the way in, so "  smtp.gmail.com " is stored as
                // "smtp.gmail.com"; the secret below is kept as typed.
                settings.SmtpHost = Model.SmtpHost.Trim();
                settings.SmtpPort = Model.SmtpPort;
                settings.EncryptionMode = Model.EncryptionMode.Trim();
                settings.AuthMode = Model.AuthMode.Trim();
                settings.SenderName = Model.SenderName.Trim();
                settings.SenderEmail = Model.SenderEmail.Trim();
                settings.Username = Model.Username.Trim();
                settings.Secret = Model.Secret;
                settings.IsEnabled = Model.IsEnabled;
                settings.NotificationEmail = Model.NotificationEmail.Trim();
                // Records the save time in UTC; it is not part of the input model, so it never
                // shows on the form.
                settings.UpdatedAtUtc = DateTime.UtcNow;

                // The database commit comes before the file write. If the file write then throws,
                // the catch reports failure even though the row has already changed, and
                // OriginalModel is not updated.
                await db.SaveChangesAsync();

                // The port goes to the file rather than the database because the running app reads
                // it only at startup; the page only tells the user to restart.
                SavePortToFile(Model.WebPort);

                // Moves the reset point only after both writes succeed.
                OriginalModel = Clone(Model);

                if (showSuccessMessage)
                {
                    Message = "Settings saved successfully. Restart the application to apply port changes.";
                    IsErrorMessage = false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Message = "Failed to save settings: " + ex.Message;
                IsErrorMessage = true;
                return false;
            }
            finally
            {
                IsSaving = false;
                // Renders the cleared IsSaving flag at once, which also matters when the test path
                // continues with its own await after this returns.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Reads WebServer.Port from the runtime settings JSON. Any problem, such as a missing
        /// file, invalid JSON, a non-integer value or an out-of-range port, yields 5233, so loading
        /// never fails because of the port.
        /// </summary>
        private int LoadPortFromFile()
        {
            try
            {
                // The same file in the data folder that Program.cs reads the port from at startup.
                var settingsPath = Configuration["RuntimeSettingsPath"]!;

                // A missing file is normal before the first save, so it falls back to the default
                // without an error banner.
                if (!File.Exists(settingsPath))
                    return 5233;

                var json = File.ReadAllText(settingsPath);
                using var doc = System.Text.Json.JsonDocument.Parse(json);

                if (doc.RootElement.TryGetProperty("WebServer", out var webServer) &&
                    webServer.TryGetProperty("Port", out var portElement))
                {
                    // GetInt32 throws for a non-numeric or fractional value; the catch below turns
                    // that into the default.
                    var port = portElement.GetInt32();
                    // An out-of-range value such as 0 or 70000 falls through to the default, not
                    // into the form.
                    if (port >= 1 && port <= 65535)
                        return port;
                }
            }
            catch
            {
                // Ignore and return default.
            }

            return 5233;
        }

        /// <summary>
        /// Overwrites the whole runtime settings file with just the port, so after a save the file
        /// contains only the WebServer object. Exceptions are not caught here; they surface through
        /// SaveSettingsAsync's catch.
        /// </summary>
        private void SavePortToFile(int port)
        {
            var settingsPath = Configuration["RuntimeSettingsPath"]!;

            // The anonymous type's property names give the same WebServer/Port shape that
            // LoadPortFromFile reads.
            var payload = new
            {
                WebServer = new
                {
                    Port = port
                }
            };

            // For port 8080 this produces an indented object with WebServer containing "Port":
            // 8080.
            var json = System.Text.Json.JsonSerializer.Serialize(
                payload,
                new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });

            File.WriteAllText(settingsPath, json);
        }

        /// <summary>
        /// Clears the banner and restores the snapshot. The copy is new, so later edits to Model do
        /// not change OriginalModel.
        /// </summary>
        private void ResetForm()
        {
            Message = null;
            IsErrorMessage = false;
            // Assigning a new instance makes the next render format every input from the restored
            // values.
            Model = Clone(OriginalModel);
        }

        private void GoBack()
        {
            // Used by the Back button; it leaves the page whether or not there are unsaved edits.
            Nav.NavigateTo("/settings");
        }

        /// <summary>
        /// Field-by-field copy into a new instance. Every member is a string, int or bool, so a
        /// shallow copy fully separates the two models; any new field added to the input model must
        /// also be added here, or Reset and the snapshot will drop it.
        /// </summary>
        private static EmailSettingsInputModel Clone(EmailSettingsInputModel source)
        {
            return new EmailSettingsInputModel
            {
                EmailSettingsId = source.EmailSettingsId,
                SmtpHost = source.SmtpHost,
                SmtpPort = source.SmtpPort,
                EncryptionMode = source.EncryptionMode,
                AuthMode = source.AuthMode,
                SenderName = source.SenderName,
                SenderEmail = source.SenderEmail,
                Username = source.Username,
                Secret = source.Secret,
                IsEnabled = source.IsEnabled,
                NotificationEmail = source.NotificationEmail,
                WebPort = source.WebPort
            };
        }
    }
}
