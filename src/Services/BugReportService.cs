/*
 * Emails a report of an exception, with its request path, user name (or "Unknown") and UTC time,
 * to a fixed address. It does so only when the first bug-report settings row exists and is
 * enabled. It builds its own short-lived database context from a factory, and any failure,
 * including the send, is discarded so the caller never sees an exception.
 */
using ESP32_Controller.Data;
using Microsoft.EntityFrameworkCore;

namespace ESP32_Controller.Services;

public class BugReportService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IEmailService _emailService;

    public BugReportService(
        IDbContextFactory<AppDbContext> dbFactory,
        IEmailService emailService)
    {
        _dbFactory = dbFactory;
        _emailService = emailService;
    }

    public async Task TrySendAsync(Exception ex, string path, string? user)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();

            var settings = await db.BugReportSettings
                .AsNoTracking()
                .FirstOrDefaultAsync();

            if (settings == null || !settings.IsEnabled)
                return;

            var subject = "A-HAP - Bug Report";
            var body =
            $@"
Application: A-HAP
Time: {DateTime.UtcNow:u}
Path: {path}
User: {user ?? "Unknown"}

Exception:
{ex}
";

            await _emailService.SendEmailAsync(
                "bugs.a-hap@reports.example",
                subject,
                body,
                false
            );
        }
        catch
        {
            // swallow errors intentionally
        }
    }
}
