/*
 * A group of outputs served to one board. A new role starts Offline. Status and
 * LastEmailAlertStatus move between Online and Offline as its board comes and goes, with alert
 * mails sent when EmailNotificationsEnabled is set.
 */
namespace ESP32_Controller.Models;

public class Role
{
    public int RoleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Status { get; set; } = "Offline";
    public bool EmailNotificationsEnabled { get; set; }
    public string LastEmailAlertStatus { get; set; } = string.Empty;
}
