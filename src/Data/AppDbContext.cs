/*
 * Entity Framework Core context with one set per stored model, from users and roles to licence and
 * password-reset records. Most entities get their keys from convention or [Key]. OnModelCreating
 * adds only the composite key for fired triggers.
 */
using ESP32_Controller.Models;
using Microsoft.EntityFrameworkCore;

namespace ESP32_Controller.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    public DbSet<AppUser> AppUsers => Set<AppUser>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<BoardDevice> BoardDevices => Set<BoardDevice>();
    public DbSet<RoleOutput> RoleOutputs => Set<RoleOutput>();
    public DbSet<OutputSchedule> OutputSchedules => Set<OutputSchedule>();
    public DbSet<FiredTrigger> FiredTriggers => Set<FiredTrigger>();
    public DbSet<EmailSettings> EmailSettings => Set<EmailSettings>();
    public DbSet<BugReportSettings> BugReportSettings => Set<BugReportSettings>();
    public DbSet<LicenseState> LicenseStates => Set<LicenseState>();
    public DbSet<PasswordResetToken> PasswordResetTokens => Set<PasswordResetToken>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // FiredTrigger has no single id column, so its key is the schedule, the trigger time and
        // the trigger type together. Storing the same fired trigger a second time therefore breaks
        // the key.
        modelBuilder.Entity<FiredTrigger>()
            .HasKey(f => new { f.ScheduleId, f.TriggerTime, f.TriggerType });
    }
}
