/*
 * A switch for mailing request errors; it starts enabled and is turned off from the Settings page.
 */
namespace ESP32_Controller.Models;

public class BugReportSettings
{
    public int BugReportSettingsId { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime UpdatedAtUtc { get; set; }
}
