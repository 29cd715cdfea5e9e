/*
 * A password-reset token tied to one user through UserId and User. The reset test expects a mailed
 * token to work once and then be refused as invalid or expired.
 */
namespace ESP32_Controller.Models;

public class PasswordResetToken
{
    public int PasswordResetTokenId { get; set; }
    public int UserId { get; set; }
    public AppUser User { get; set; } = default!;
    public string TokenHash { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public bool IsUsed { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
