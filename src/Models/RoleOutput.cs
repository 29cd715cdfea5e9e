/*
 * One switchable GPIO pin of a role. It defaults to a Relay that is off, and the board poll
 * reports it under its GpioPin as 1 or 0.
 */
using System.ComponentModel.DataAnnotations;

namespace ESP32_Controller.Models;

public class RoleOutput
{
    [Key]
    public int OutputId { get; set; }
    public int RoleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int GpioPin { get; set; }
    public string Type { get; set; } = "Relay";
    public bool Status { get; set; }
    public DateTime? LastStatusWrittenAt { get; set; }
}
