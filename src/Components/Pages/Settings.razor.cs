/*
 * Renders the settings hub: link cards to other settings pages plus one card that turns automatic
 * bug reporting on and off. The on/off state lives in the first row of the BugReportSettings
 * table. OnInitializedAsync reads that row and creates an enabled one when the table is empty. The
 * toggle button flips and saves it through a fresh context each time. BugReportsEnabled and
 * IsSavingBugSetting drive the card's text and button, while Message and IsErrorMessage report the
 * toggle's outcome above the sections.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using ESP32_Controller.Components.Layout;
using ESP32_Controller.Data;
using ESP32_Controller.Models;

namespace ESP32_Controller.Components.Pages;

[Authorize]
[Route("/settings")]
[Settings.InteractiveServerRenderMode]
public class Settings : ComponentBase
{
    /// <summary>
    /// A factory rather than one context, so each load and each toggle opens its own context and
    /// disposes it when done.
    /// </summary>
    [Inject]
    private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Key of the row last read or written; null until a load or toggle has completed.
    /// </summary>
    private int? BugReportSettingsId;
    /// <summary>
    /// Starts true, so the card shows Enabled until the stored value has been loaded.
    /// </summary>
    private bool BugReportsEnabled = true;
    private bool IsSavingBugSetting;

    private string Message = string.Empty;
    private bool IsErrorMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, "Settings")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "settings-page");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "settings-card");

        builder.AddMarkupContent(7,
            "<div class=\"settings-header\"><div>" +
            "<div class=\"breadcrumb\"><a href=\"/\">Home</a> <span class=\"sep\">›</span> <span>Settings</span></div>" +
            "<h1>Settings</h1>" +
            "<p class=\"subtitle\">Manage users, your own account security, email settings, bug reporting, and product information.</p>" +
            "</div></div>");

        // Only shown after a toggle attempt sets a message; IsErrorMessage picks the error or
        // success style.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "settings-message " + (IsErrorMessage ? "error-message" : "success-message"));
            builder.AddContent(10, Message);
            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "settings-sections");

        // Each AddSectionLink call restarts its sequence numbers at 0, so each sits in its own
        // region to keep those numbers from colliding with one another and with the frames around
        // them.
        builder.OpenRegion(13);
        AddSectionLink(builder, "/settings/user-management", "👥", "User Management",
            "Add, edit, and remove users.", "Open User Management");
        builder.CloseRegion();

        builder.OpenRegion(14);
        AddSectionLink(builder, "/settings/my-security", "🔐", "My Security",
            "Manage your own password.", "Open My Security");
        builder.CloseRegion();

        builder.OpenRegion(15);
        AddSectionLink(builder, "/settings/email-settings", "✉\uFE0F", "Email Settings",
            "Configure the email server and sender settings.", "Open Email Settings");
        builder.CloseRegion();

        // The bug-report card is built inline instead of through AddSectionLink because it holds a
        // button rather than being a single link.
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "settings-section-card bug-toggle-card");
        builder.AddMarkupContent(18, "<div class=\"section-icon\">🐞</div>");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "section-content");
        builder.AddMarkupContent(21, "<h2>Bug Reports</h2>");
        builder.AddMarkupContent(22, "<p>Help improve the software by automatically sending crash and error reports to JallaVan.</p>");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "bug-toggle-row");

        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "bug-status-text");
        builder.AddContent(27, BugReportsEnabled ? "Enabled" : "Disabled");
        builder.CloseElement();

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "bug-toggle-btn " + (BugReportsEnabled ? "enabled" : "disabled"));
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBugReportsAsync));
        builder.AddAttribute(32, "disabled", IsSavingBugSetting);
        // While saving the label reads Saving...; otherwise it names the action the next click
        // takes, e.g. Turn Off when reports are enabled.
        builder.AddContent(33, IsSavingBugSetting ? "Saving..." : BugReportsEnabled ? "Turn Off" : "Turn On");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenRegion(34);
        AddSectionLink(builder, "/about", "ℹ\uFE0F", "About",
            "View product information, license area, and software website details.", "Open About");
        builder.CloseRegion();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one card as an anchor, so the whole card navigates to href; static because it reads
    /// no component state.
    /// </summary>
    private static void AddSectionLink(RenderTreeBuilder builder, string href, string icon, string title, string description, string linkText)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "settings-section-card");
        builder.AddAttribute(2, "href", href);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "section-icon");
        builder.AddContent(5, icon);
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "section-content");

        builder.OpenElement(8, "h2");
        builder.AddContent(9, title);
        builder.CloseElement();

        builder.OpenElement(10, "p");
        builder.AddContent(11, description);
        builder.CloseElement();

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "section-link");
        builder.AddContent(14, linkText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first render can happen before this await completes, so the page briefly shows the field
    /// defaults: enabled and not saving.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadBugReportSettingAsync();
    }

    private async Task LoadBugReportSettingAsync()
    {
        // await using disposes the context when the method exits, including the early return.
        await using var db = await DbFactory.CreateDbContextAsync();

        // No tracking because this read only copies values into fields; FirstOrDefaultAsync has no
        // ordering and takes whichever row comes back first, so the code treats the table as one
        // setting row.
        var setting = await db.BugReportSettings
            .AsNoTracking()
            .FirstOrDefaultAsync();

        // An empty table gets a default row that is saved as enabled, so the first visit both
        // seeds storage and shows Enabled.
        if (setting == null)
        {
            var newSetting = new BugReportSettings
            {
                IsEnabled = true,
                UpdatedAtUtc = DateTime.UtcNow
            };

            db.BugReportSettings.Add(newSetting);
            await db.SaveChangesAsync();

            // The generated key is read after SaveChangesAsync, which fills it in on the added
            // entity.
            BugReportSettingsId = newSetting.BugReportSettingsId;
            BugReportsEnabled = true;
            return;
        }

        BugReportSettingsId = setting.BugReportSettingsId;
        BugReportsEnabled = setting.IsEnabled;
    }

    /// <summary>
    /// Re-reads the row with tracking in a new context instead of reusing loaded fields, so the
    /// flip applies to the stored value; e.g. a stored true becomes false and the message says
    /// disabled.
    /// </summary>
    private async Task ToggleBugReportsAsync()
    {
        // Set before the first await, so the render that happens during the database call shows
        // Saving... on a disabled button.
        IsSavingBugSetting = true;
        Message = string.Empty;
        IsErrorMessage = false;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            // Tracked this time because the row is modified and saved below.
            var setting = await db.BugReportSettings.FirstOrDefaultAsync();

            // When no row exists one is inserted first, so there is an entity to flip.
            if (setting == null)
            {
                setting = new BugReportSettings
                {
                    IsEnabled = true,
                    UpdatedAtUtc = DateTime.UtcNow
                };

                db.BugReportSettings.Add(setting);
                await db.SaveChangesAsync();
            }

            // Both fields change on the tracked entity, so one SaveChangesAsync writes them
            // together.
            setting.IsEnabled = !setting.IsEnabled;
            setting.UpdatedAtUtc = DateTime.UtcNow;

            await db.SaveChangesAsync();

            // Fields are copied only after the save succeeds; if it throws they keep their
            // previous values and the card still shows the old state.
            BugReportSettingsId = setting.BugReportSettingsId;
            BugReportsEnabled = setting.IsEnabled;

            Message = BugReportsEnabled
                ? "Bug reports are now enabled."
                : "Bug reports are now disabled.";
        }
        catch (Exception ex)
        {
            // The exception text is shown in the message box with the error style.
            IsErrorMessage = true;
            Message = $"Failed to update bug report setting: {ex.Message}";
        }
        finally
        {
            // Cleared in finally so the button re-enables after success or failure; the click
            // callback then renders the new state.
            IsSavingBugSetting = false;
        }
    }

    /// <summary>
    /// Nested attribute applied above to give this page interactive server rendering, which the
    /// toggle button's click handler needs.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
