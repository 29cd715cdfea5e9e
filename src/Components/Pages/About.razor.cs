/*
 * Renders an authorized About page at /about that shows fixed product text next to live license
 * and trial details, and lets the user activate, release or refresh a license. The license service
 * is read once in OnInitializedAsync and again by each button handler. Each handler sets
 * activationMessage, and a successful service call also replaces the shared licenseStatus field;
 * the render tree is rebuilt from these two fields plus licenseKeyInput. While licenseStatus is
 * still null, the helpers that format it return "Loading..." placeholders. Small helpers open
 * elements that carry the scope attribute and reserve fixed blocks of sequence numbers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ESP32_Controller.Components.Pages
{
    [Authorize]
    [Route("/about")]
    [About.InteractiveServerRenderMode]
    public class About : ComponentBase
    {
        /// <summary>
        /// Valueless attribute placed on rendered elements so that this page's scoped stylesheet
        /// rules match them. The same token is written literally inside the raw markup strings
        /// below, so the two must change together.
        /// </summary>
        private const string ScopeId = "b-me3nygqr2s";

        /// <summary>
        /// Supplies the status, activation and release calls, each returning a LicenseStatusResult
        /// that replaces licenseStatus.
        /// </summary>
        [Inject] private ESP32_Controller.Services.ILicenseService LicenseService { get; set; } = default!;

        /// <summary>
        /// Stays null until the await in OnInitializedAsync completes, so the first render shows
        /// loading text; afterwards it holds the latest result from any successful service call.
        /// </summary>
        private ESP32_Controller.Services.LicenseStatusResult? licenseStatus;
        /// <summary>
        /// Two-way bound to the license key input and read by both activate and release; it is
        /// cleared only after a release succeeds.
        /// </summary>
        private string licenseKeyInput = string.Empty;
        /// <summary>
        /// Feedback shown under the action buttons; an empty or whitespace value hides the message
        /// box entirely.
        /// </summary>
        private string activationMessage = string.Empty;

        /// <summary>
        /// Chooses the style by case-insensitive prefix. For example, "Activated successfully."
        /// matches "Activated" and gets the success class, while "Please enter a license key
        /// first." matches none and gets the warning class. Service messages and exception texts
        /// are judged the same way, so only text starting with one of these prefixes is styled as
        /// success.
        /// </summary>
        private string activationMessageCssClass =>
            activationMessage.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) ||
            activationMessage.StartsWith("Activated", StringComparison.OrdinalIgnoreCase) ||
            activationMessage.StartsWith("License activated", StringComparison.OrdinalIgnoreCase) ||
            activationMessage.StartsWith("This installation is activated", StringComparison.OrdinalIgnoreCase) ||
            activationMessage.StartsWith("Released", StringComparison.OrdinalIgnoreCase) ||
            activationMessage.StartsWith("License released", StringComparison.OrdinalIgnoreCase) ||
            activationMessage.StartsWith("License status refreshed", StringComparison.OrdinalIgnoreCase)
                ? "activation-message success"
                : "activation-message warning";

        /// <summary>
        /// Builds the page by hand. Each sequence number is a fixed constant for its source
        /// position, which the renderer relies on to diff one render against the next. Helper calls
        /// consume a block of numbers, so the literals jump past each block.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // Sets the browser tab title through the PageTitle component's child content.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "About")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            // OpenScopedElement uses sequence, sequence+1 and sequence+2, so the next literal
            // starts three higher: 4, then 7, then 10.
            OpenScopedElement(builder, 4, "div", "about-page");
            OpenScopedElement(builder, 7, "div", "about-card");

            builder.AddMarkupContent(10,
                "<div class=\"about-header\" b-me3nygqr2s><div b-me3nygqr2s><div class=\"breadcrumb\" b-me3nygqr2s>" +
                "<a href=\"/\" b-me3nygqr2s>Home</a>\r\n<span class=\"sep\" b-me3nygqr2s>›</span>\r\n<span b-me3nygqr2s>About</span></div>\r\n" +
                "<h1 b-me3nygqr2s>About</h1>\r\n" +
                "<p class=\"subtitle\" b-me3nygqr2s>View application information, trial status, license installation, and software website details.</p>" +
                "</div></div>\r\n");

            OpenScopedElement(builder, 11, "div", "about-sections");

            // Application information
            OpenScopedElement(builder, 14, "section", "info-panel");
            builder.AddMarkupContent(17, "<h2 b-me3nygqr2s>Application Information</h2>\r\n");

            OpenScopedElement(builder, 18, "div", "info-grid");
            builder.AddMarkupContent(21,
                "<div class=\"info-box\" b-me3nygqr2s><label b-me3nygqr2s>Application</label>\r\n" +
                "<div class=\"info-value\" b-me3nygqr2s>A-HAP</div></div>\r\n");
            builder.AddMarkupContent(22,
                "<div class=\"info-box\" b-me3nygqr2s><label b-me3nygqr2s>Platform Type</label>\r\n" +
                "<div class=\"info-value\" b-me3nygqr2s>Role-based automation dashboard</div></div>\r\n");

            // AddInfoBox consumes eight numbers, here 23 to 30, so the following literal is 31 and
            // the next box starts at 32.
            AddInfoBox(builder, 23, "License Status", GetLicenseStatusText());
            builder.AddMarkupContent(31, "\r\n\r\n");
            AddInfoBox(builder, 32, "Trial Days Remaining", GetTrialDaysText());

            // This is also true while licenseStatus is still null, so the trial rows show during
            // loading and are hidden only once an activated status is known.
            if (licenseStatus?.IsActivated != true)
            {
                // A missing start time shows "Not started". The UTC value is converted to the
                // local zone of the process doing the rendering, which under interactive server
                // rendering is the server.
                AddInfoBox(builder, 40, "Trial Started",
                    licenseStatus?.TrialStartedAtUtc?.ToLocalTime().ToString("dd MMM yyyy h:mm tt") ?? "Not started");
                // FormatDate uses the same format but shows "Not available" when no expiry is set.
                AddInfoBox(builder, 48, "Trial Expires", FormatDate(licenseStatus?.TrialExpiresAtUtc));
            }

            AddInfoBox(builder, 56, "Installation ID", GetInstallationIdText());
            builder.AddMarkupContent(64, "\r\n\r\n");
            builder.AddMarkupContent(65,
                "<div class=\"info-box\" b-me3nygqr2s><label b-me3nygqr2s>Website</label>\r\n" +
                "<div class=\"info-value\" b-me3nygqr2s><a class=\"inline-link\" href=\"https://www.jallavan.example\" target=\"_blank\" rel=\"noopener noreferrer\" b-me3nygqr2s>\r\n" +
                "www.jallavan.example\r\n</a></div></div>");
            // Closes info-grid, then info-panel.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(66, "\r\n\r\n");

            // License installation
            OpenScopedElement(builder, 67, "section", "license-panel");
            builder.AddMarkupContent(70,
                "<div class=\"panel-header\" b-me3nygqr2s><div b-me3nygqr2s><h2 b-me3nygqr2s>License Installation</h2>\r\n" +
                "<p b-me3nygqr2s>\r\nThis section will be used to activate the software after purchase.\r\n</p></div></div>\r\n");

            OpenScopedElement(builder, 71, "div", "license-placeholder");
            builder.AddMarkupContent(74, "<div class=\"placeholder-icon\" b-me3nygqr2s>🔑</div>\r\n");
            OpenScopedElement(builder, 75, "div", "placeholder-content");
            builder.OpenElement(78, "h3");
            builder.AddAttribute(79, ScopeId);
            // The heading reuses GetLicenseStatusText, so it reads "Loading..." until the first
            // status arrives.
            builder.AddContent(80, GetLicenseStatusText());
            builder.CloseElement();

            // Separates loading from a loaded status; once loaded, the service's message is
            // written as encoded text.
            if (licenseStatus is null)
            {
                builder.AddMarkupContent(81, "<p b-me3nygqr2s>Loading license information...</p>");
            }
            else
            {
                builder.OpenElement(82, "p");
                builder.AddAttribute(83, ScopeId);
                builder.AddContent(84, licenseStatus.Message);
                builder.CloseElement();
            }

            // Closes placeholder-content, then license-placeholder.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n\r\n");

            OpenScopedElement(builder, 86, "div", "activation-form");
            builder.AddMarkupContent(89, "<label for=\"licenseKeyInput\" b-me3nygqr2s>License Key</label>\r\n\r\n");

            builder.OpenElement(90, "input");
            builder.AddAttribute(91, "id", "licenseKeyInput");
            builder.AddAttribute(92, "class", "license-input");
            builder.AddAttribute(93, "type", "text");
            builder.AddAttribute(94, "placeholder", "Enter your license key");
            // These attributes expand a two-way binding. The current field value is written to the
            // input, and each input event stores the typed text back into licenseKeyInput.
            // SetUpdatesAttributeName tells the renderer that the event already changes the value
            // attribute, so it does not overwrite what the user is typing.
            builder.AddAttribute(95, "value", BindConverter.FormatValue(licenseKeyInput));
            builder.AddAttribute(96, "oninput",
                EventCallback.Factory.CreateBinder(this, (string value) => licenseKeyInput = value, licenseKeyInput));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(97, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n\r\n");

            OpenScopedElement(builder, 99, "div", "license-actions");
            // AddActionButton consumes six numbers per button, so the buttons start at 102, 108
            // and 114 and the message block at 120. The activate button is shown even when a
            // license is already active.
            AddActionButton(builder, 102, "primary-action-btn", ActivateLicenseOnlineAsync, "Activate License");

            // The release button appears only when a status has loaded and reports activation; a
            // null status yields false through the ?? fallback.
            if (licenseStatus?.IsActivated ?? false)
            {
                AddActionButton(builder, 108, "danger-action-btn", ReleaseLicenseOnlineAsync, "Release License From This Machine");
            }

            AddActionButton(builder, 114, "secondary-action-btn", RefreshLicenseStatusAsync, "Refresh License Status");
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(activationMessage))
            {
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", activationMessageCssClass);
                builder.AddAttribute(122, ScopeId);
                builder.AddContent(123, activationMessage);
                builder.CloseElement();
            }

            // Closes activation-form, then license-panel.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(124, "\r\n\r\n");

            // Company and website
            OpenScopedElement(builder, 125, "section", "website-panel");
            builder.AddMarkupContent(128,
                "<div class=\"panel-header\" b-me3nygqr2s><div b-me3nygqr2s><h2 b-me3nygqr2s>Jallavan</h2>\r\n" +
                "<p b-me3nygqr2s>\r\nA-HAP is developed and maintained by Jallavan as a commercial home and small-business automation platform.\r\n</p></div></div>\r\n");
            builder.AddMarkupContent(129,
                "<div class=\"website-link-card\" b-me3nygqr2s><div class=\"website-link-label\" b-me3nygqr2s>Product Website</div>\r\n" +
                "<div class=\"website-link-value\" b-me3nygqr2s><a class=\"inline-link\" href=\"https://www.jallavan.example\" target=\"_blank\" rel=\"noopener noreferrer\" b-me3nygqr2s>\r\n" +
                "www.jallavan.example\r\n</a></div></div>\r\n");

            OpenScopedElement(builder, 130, "div", "company-description");
            builder.AddMarkupContent(133,
                "<p b-me3nygqr2s>\r\nA-HAP, short for Jallavan Home Automation Platform, is designed to provide centralized,\r\n" +
                "role-based control for ESP32-powered automation systems, scheduling, output management,\r\n" +
                "and local server-based control.\r\n</p>\r\n\r\n");

            OpenScopedElement(builder, 134, "p", "copyright-text");
            builder.AddMarkupContent(137, "\r\n© ");
            // The year is read from the rendering process's clock on every render.
            builder.AddContent(138, DateTime.Now.Year);
            builder.AddMarkupContent(139, " Jallavan. All rights reserved.\r\n");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n\r\n");
            builder.AddMarkupContent(141,
                "<p class=\"legal-text\" b-me3nygqr2s>\r\nA-HAP and Jallavan are trademarks or product names of Jallavan.\r\n" +
                "Unauthorized copying, redistribution, resale, reverse engineering, or modification of this software\r\n" +
                "is prohibited except where expressly permitted by the applicable license agreement.\r\n</p>");
            // Closes company-description.
            builder.CloseElement();
            builder.AddMarkupContent(142, "\r\n\r\n");
            builder.AddMarkupContent(143,
                "<div class=\"website-actions\" b-me3nygqr2s><a class=\"website-btn\" href=\"https://www.jallavan.example\" target=\"_blank\" rel=\"noopener noreferrer\" b-me3nygqr2s>\r\n" +
                "Open Website\r\n</a></div>");
            // Closes website-panel; the three closes that follow end about-sections, about-card
            // and about-page, in that order.
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Opens an element with a class and the scope attribute but leaves it open. The caller
        /// adds children and must call CloseElement once for each call.
        /// </summary>
        private static void OpenScopedElement(RenderTreeBuilder builder, int sequence, string elementName, string cssClass)
        {
            builder.OpenElement(sequence, elementName);
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, ScopeId);
        }

        private static void AddInfoBox(RenderTreeBuilder builder, int sequence, string label, string value)
        {
            OpenScopedElement(builder, sequence, "div", "info-box");
            // The label is concatenated into raw markup without encoding, while the value is added
            // as encoded text; callers pass only fixed label literals.
            builder.AddMarkupContent(sequence + 3, "<label b-me3nygqr2s>" + label + "</label>\r\n");
            OpenScopedElement(builder, sequence + 4, "div", "info-value");
            builder.AddContent(sequence + 7, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders a plain button whose click runs onClick. The caption is added as raw markup, so
        /// callers pass fixed text.
        /// </summary>
        private void AddActionButton(RenderTreeBuilder builder, int sequence, string cssClass, Func<Task> onClick, string text)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "type", "button");
            builder.AddAttribute(sequence + 2, "class", cssClass);
            // Creating the callback with this component as receiver makes the component re-render
            // after the handler runs, including after the awaited part of an async handler. That
            // is how progress messages and new license data reach the screen.
            builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(sequence + 4, ScopeId);
            builder.AddMarkupContent(sequence + 5, "\r\n" + text + "\r\n");
            builder.CloseElement();
        }

        /// <summary>
        /// Runs once when the component initializes. The first render happens before this await
        /// finishes, and the component renders again once licenseStatus is set.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            licenseStatus = await LicenseService.GetStatusAsync();
        }

        private string GetLicenseStatusText()
        {
            return licenseStatus?.StatusText ?? "Loading...";
        }

        /// <summary>
        /// Order matters: an activated license shows "Activated" even if a trial day count is
        /// present, and a missing count shows "Not started". Otherwise the count is printed, so 7
        /// becomes "7".
        /// </summary>
        private string GetTrialDaysText()
        {
            if (licenseStatus is null)
            {
                return "Loading...";
            }

            if (licenseStatus.IsActivated)
            {
                return "Activated";
            }

            if (!licenseStatus.TrialDaysRemaining.HasValue)
            {
                return "Not started";
            }

            return licenseStatus.TrialDaysRemaining.Value.ToString();
        }

        private string GetInstallationIdText()
        {
            // The null-forgiving operator holds because a false IsNullOrWhiteSpace result means
            // licenseStatus was not null. A loaded status with a blank ID still shows
            // "Loading...".
            return string.IsNullOrWhiteSpace(licenseStatus?.InstallationId)
                ? "Loading..."
                : licenseStatus.InstallationId!;
        }

        private static string FormatDate(DateTime? utcDate)
        {
            if (!utcDate.HasValue)
            {
                return "Not available";
            }

            return utcDate.Value
                .ToLocalTime()
                .ToString("dd MMM yyyy h:mm tt");
        }

        /// <summary>
        /// Replaces the status with a fresh read. An exception from the service is not caught here,
        /// and in that case the message is not set. "License status refreshed." matches a success
        /// prefix.
        /// </summary>
        private async Task RefreshLicenseStatusAsync()
        {
            licenseStatus = await LicenseService.GetStatusAsync();
            activationMessage = "License status refreshed.";
        }

        private async Task ActivateLicenseOnlineAsync()
        {
            // Stops before calling the service when the key is blank; this message gets the
            // warning style.
            if (string.IsNullOrWhiteSpace(licenseKeyInput))
            {
                activationMessage = "Please enter a license key first.";
                return;
            }

            try
            {
                // Set before the await so that the render made when the handler yields shows
                // progress text.
                activationMessage = "Activating license...";

                // The key is trimmed before it is sent. On an exception, licenseStatus keeps its
                // previous value and the exception text becomes the message.
                licenseStatus = await LicenseService.ActivateOnlineAsync(licenseKeyInput.Trim());

                // An empty service message falls back to "Activated successfully.", which starts
                // with "Activated" and is styled as success; a non-empty message is shown as
                // given.
                activationMessage = string.IsNullOrWhiteSpace(licenseStatus.Message)
                    ? "Activated successfully."
                    : licenseStatus.Message;
            }
            catch (Exception ex)
            {
                activationMessage = ex.Message;
            }
        }

        private async Task ReleaseLicenseOnlineAsync()
        {
            // Requires a loaded, activated status. This mirrors the condition that shows the
            // release button and also covers a null status.
            if (licenseStatus?.IsActivated != true)
            {
                activationMessage = "There is no active license on this machine to release.";
                return;
            }

            // The current key has to be typed again, because it is passed to the service with the
            // release request.
            if (string.IsNullOrWhiteSpace(licenseKeyInput))
            {
                activationMessage = "Please enter the current license key before releasing this machine.";
                return;
            }

            try
            {
                activationMessage = "Releasing license from this machine...";

                licenseStatus = await LicenseService.ReleaseLicenseOnlineAsync(licenseKeyInput.Trim());

                // Cleared only after the service call returns; if the call throws, the typed key
                // stays in the input.
                licenseKeyInput = string.Empty;

                // The fallback text starts with "License released", one of the success prefixes,
                // so it gets the success style.
                activationMessage = string.IsNullOrWhiteSpace(licenseStatus.Message)
                    ? "License released from this machine."
                    : licenseStatus.Message;
            }
            catch (Exception ex)
            {
                activationMessage = ex.Message;
            }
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
