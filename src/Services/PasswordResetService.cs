/*
 * Issues and redeems single-use password reset links. SendResetEmailAsync stores only a SHA-256
 * hash of a random token and emails the raw token inside a link. ResetPasswordAsync hashes the
 * token it receives and looks for a matching unused, unexpired row. Both methods return a
 * (Success, Message) tuple and turn any exception into a failure carrying its message.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;

namespace ESP32_Controller.Services;

public class PasswordResetService : IPasswordResetService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IEmailService _emailService;

    public PasswordResetService(
        IDbContextFactory<AppDbContext> dbFactory,
        IEmailService emailService)
    {
        _dbFactory = dbFactory;
        _emailService = emailService;
    }

    /// <summary>
    /// When no active account matches, Success is still true and nothing is sent, so the flag alone
    /// does not reveal whether the account exists.
    /// </summary>
    public async Task<(bool Success, string Message)> SendResetEmailAsync(string email, string baseUrl)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();

            var user = await db.AppUsers.FirstOrDefaultAsync(u => u.Email == email && u.IsActive);

            if (user == null)
            {
                return (true, "If the email exists, a reset link has been sent.");
            }

            // 64 random bytes give an 88-character Base64 token. It can contain "+", "/" and "=",
            // which is why the link escapes it with Uri.EscapeDataString.
            var rawToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
            var tokenHash = HashToken(rawToken);

            var resetToken = new PasswordResetToken
            {
                UserId = user.UserId,
                TokenHash = tokenHash,
                ExpiresAtUtc = DateTime.UtcNow.AddHours(1),
                IsUsed = false
            };

            db.PasswordResetTokens.Add(resetToken);
            await db.SaveChangesAsync();

            var resetLink = baseUrl + "/reset-password?token=" + Uri.EscapeDataString(rawToken);

            var body = $@"<div style=""font-family: Arial, sans-serif; line-height: 1.6;"">
    <h2>Password Reset</h2>
    <p>You requested a password reset for your A-HAP Server admin account.</p>
    <p>
        <a href=""{resetLink}"" style=""display:inline-block;padding:10px 16px;background:#6f42c1;color:#ffffff;text-decoration:none;border-radius:8px;"">
            Reset Password
        </a>
    </p>
    <p>Or copy and paste this link into your browser:</p>
    <p>{resetLink}</p>
    <p>This link expires in 1 hour.</p>
</div>";

            // The token row is saved before the send, so a failed send leaves an unused token that
            // simply expires after an hour.
            var emailResult = await _emailService.SendEmailAsync(user.Email, "Password Reset", body, true);

            if (!emailResult.Success)
            {
                return (false, emailResult.Message);
            }

            return (true, "Reset email sent.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task<(bool Success, string Message)> ResetPasswordAsync(string token, string newPassword)
    {
        try
        {
            var tokenHash = HashToken(token);

            await using var db = await _dbFactory.CreateDbContextAsync();

            // The comparison is strictly greater-than against the current UTC time, so a token
            // issued at 10:00 is rejected from 11:00 onward.
            var reset = await db.PasswordResetTokens
                .Include(t => t.User)
                .FirstOrDefaultAsync(t => t.TokenHash == tokenHash && !t.IsUsed && t.ExpiresAtUtc > DateTime.UtcNow);

            if (reset == null)
            {
                return (false, "Invalid or expired token.");
            }

            reset.User.PasswordHash = PasswordService.HashPassword(newPassword);
            // The token is marked used in the same save as the new password hash, which keeps the
            // link to a single use.
            reset.IsUsed = true;

            await db.SaveChangesAsync();

            return (true, "Password has been reset successfully.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Produces 44-character Base64 of SHA-256. Issuing and redeeming must hash the same way,
    /// because the lookup compares stored strings exactly.
    /// </summary>
    private static string HashToken(string token)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
        return Convert.ToBase64String(bytes);
    }
}
