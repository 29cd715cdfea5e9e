/*
 * A board that polls for one role's outputs. The tests expect a poll to set LastSeen in local
 * time, and a board unseen for 20 seconds to be marked offline.
 */
using System.ComponentModel.DataAnnotations;

namespace ESP32_Controller.Models;

public class BoardDevice
{
    [Key]
    public int BoardId { get; set; }
    public int RoleId { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastSeen { get; set; }
    public bool IsOnline { get; set; }
}
