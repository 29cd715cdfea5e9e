/*
 * A stored login account. A new account is active and has the Admin role by default, and the user
 * tests expect an account added through the page to keep that role.
 */
using System.ComponentModel.DataAnnotations;

namespace ESP32_Controller.Models;

public class AppUser
{
    [Key]
    public int UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; set; } = "Admin";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockoutEndUtc { get; set; }
}
