/*
 * Page and background tests for roles, outputs and schedules. Pages are rendered with bUnit
 * against an AppHost, and its database is read back through host.Db. Tests that depend on
 * background schedule and board checks use Wait.Until to wait for the stored state to change.
 * Outputs go off whenever neither a licence nor a trial is active, so tests that need outputs on
 * seed RunningTrial first.
 */
using Bunit;
using ESP32_Controller.Components.Pages;
using ESP32_Controller.Models;
using Microsoft.EntityFrameworkCore;
using netDumbster.smtp;

namespace ESP32_Controller.Tests;

public class RolesOutputsSchedulesTests
{
    /// <summary>
    /// A trial that began a day ago with six days left, so it stays active for the whole test.
    /// </summary>
    private static LicenseState RunningTrial() => new()
    {
        InstallationId = "test-installation",
        TrialStartedAtUtc = DateTime.UtcNow.AddDays(-1),
        TrialExpiresAtUtc = DateTime.UtcNow.AddDays(6),
        UpdatedAtUtc = DateTime.UtcNow
    };

    [Fact]
    public void DashboardSummarisesRolesAndSearches()
    {
        using var host = new AppHost().Seed(
            new Role { Name = "Garden", Description = "Back yard", Status = "Online" },
            new Role { Name = "Garage" },
            new BoardDevice { RoleId = 1, IpAddress = "10.1.2.3", LastSeen = DateTime.Now, IsOnline = true },
            new RoleOutput { RoleId = 1, Name = "Pump", GpioPin = 4 },
            new OutputSchedule { OutputId = 1, Name = "Morning", StartTime = "08:00", EndTime = "09:00" });
        using var ctx = host.Pages(1);
        var home = ctx.Render<Home>();

        // The four summary cards read 2, then 1, 1 and 1, matching two roles against one seeded
        // board, one output and one schedule.
        Assert.Equal(new[] { "2", "1", "1", "1" }, home.FindAll(".summary-value").Select(v => v.TextContent));
        Assert.Contains("10.1.2.3", home.Markup);
        // The lowercase search "back yard" still finds Garden through its description, so the
        // search ignores case and covers descriptions, and Garage drops out.
        home.Find(".search-box").Change("back yard");
        Assert.DoesNotContain("Garage", home.Find(".roles-table tbody").TextContent);
        Assert.Contains("Garden", home.Find(".roles-table tbody").TextContent);
    }

    [Fact]
    public async Task RoleIsCreatedEditedAcrossRefreshesToggledAndDeleted()
    {
        using var host = new AppHost().Seed(RunningTrial());
        using var ctx = host.Pages(1);

        var add = ctx.Render<AddNewRole>();
        add.Find("#newRoleName").Change("Garden");
        add.Find("#newRoleDescription").Change("Back yard");
        add.Find("form").Submit();
        // A new role starts Offline.
        var role = host.Db(db => db.Roles.Single());
        Assert.Equal(("Garden", "Back yard", "Offline"), (role.Name, role.Description, role.Status));
        Assert.Contains("Garden", ctx.Render<AllRoles>().Markup);

        // The output is added straight to the database so the role's toggle below has something to
        // switch.
        host.Db(db => db.Add(new RoleOutput { RoleId = role.RoleId, Name = "Pump", GpioPin = 4 }).Context.SaveChanges());
        var manage = ctx.Render<ManageRole>(p => p.Add(x => x.Id, role.RoleId));
        // The page loads the role asynchronously, so the test waits for the form before typing.
        manage.WaitForAssertion(() => manage.Find("#roleName"));
        manage.Find("#roleName").Change("Front garden");
        manage.Find("#roleEmailNotifications").Change(true);
        // Six seconds give the page's periodic refresh time to run, and the unsaved name must
        // still be in the field afterwards.
        await Task.Delay(TimeSpan.FromSeconds(6));
        Assert.Equal("Front garden", manage.Find("#roleName").GetAttribute("value"));
        manage.Find(".save-btn").Click();
        manage.WaitForAssertion(() => Assert.Contains("Role updated successfully.", manage.Markup));
        Assert.Equal(("Front garden", true), host.Db(db => (db.Roles.Single().Name, db.Roles.Single().EmailNotificationsEnabled)));

        manage.Find(".toggle-status-btn").Click();
        Assert.True(host.Db(db => db.RoleOutputs.Single().Status));
        // The output is switched off behind the page's back, and the second toggle must still turn
        // it on. The toggle therefore works from the stored state, not from the page's last known
        // state.
        host.Db(db =>
        {
            db.RoleOutputs.Single().Status = false;
            return db.SaveChanges();
        });
        manage.Find(".toggle-status-btn").Click();
        Assert.True(host.Db(db => db.RoleOutputs.Single().Status));

        manage.Find(".delete-btn").Click();
        manage.Find(".delete-confirm-btn").Click();
        Assert.Equal(0, host.Db(db => db.Roles.Count()));
    }

    [Fact]
    public void OutputIsCreatedAsRelayEditedToggledAndDeleted()
    {
        using var host = new AppHost().Seed(RunningTrial(), new Role { Name = "Garden" });
        using var ctx = host.Pages(1);

        var add = ctx.Render<AddOutput>(p => p.Add(x => x.RoleId, 1));
        add.Find("input.form-input").Change("Pump");
        add.Find("input[type=number]").Change("4");
        // A database trigger aborts every insert into RoleOutputs, so the first save fails. The
        // page must show an error and enable the save button again for a retry.
        host.Db(db => db.Database.ExecuteSqlRaw(
            "CREATE TRIGGER refuse BEFORE INSERT ON RoleOutputs BEGIN SELECT RAISE(ABORT, 'refused'); END;"));
        add.Find(".save-btn").Click();
        Assert.Contains("Error:", add.Markup);
        Assert.False(add.Find(".save-btn").HasAttribute("disabled"));
        host.Db(db => db.Database.ExecuteSqlRaw("DROP TRIGGER refuse;"));
        // With the trigger dropped, the same form saves and produces a Relay on pin 4 that is off.
        add.Find(".save-btn").Click();
        var output = host.Db(db => db.RoleOutputs.Single());
        Assert.Equal((1, "Pump", 4, "Relay", false), (output.RoleId, output.Name, output.GpioPin, output.Type, output.Status));

        var manage = ctx.Render<ManageOutput>(p => p.Add(x => x.OutputId, output.OutputId));
        manage.Find("#outputType").Change("PWM");
        manage.Find(".save-btn").Click();
        // Changing the type, saving and then toggling leaves a PWM output that is on.
        manage.Find(".toggle-status-btn").Click();
        Assert.Equal(("PWM", true), host.Db(db => (db.RoleOutputs.Single().Type, db.RoleOutputs.Single().Status)));

        manage.Find(".delete-btn").Click();
        manage.Find(".delete-confirm-btn").Click();
        Assert.Equal(0, host.Db(db => db.RoleOutputs.Count()));
    }

    [Fact]
    public async Task SavedWindowSwitchesItsOutputOnAndEndScheduleAtSwitchesItOff()
    {
        using var host = new AppHost().Seed(RunningTrial(), new Role { Name = "Garden" },
            new RoleOutput { RoleId = 1, Name = "Pump", GpioPin = 4 });
        using var ctx = host.Pages(1);
        // The client itself is never used; the call is made to start the host, which the waits
        // below need.
        host.CreateClient();

        var add = ctx.Render<AddSchedule>(p => p.Add(x => x.OutputId, 1));
        add.Find("input.form-input").Change("Watering");
        // The window started two minutes ago and ends in 30 minutes, so it is active as soon as it
        // is saved.
        add.FindAll("input[type=time]")[0].Change(DateTime.Now.AddMinutes(-2).ToString("HH:mm:ss"));
        add.FindAll("input[type=time]")[1].Change(DateTime.Now.AddMinutes(30).ToString("HH:mm:ss"));
        add.Find(".save-btn").Click();
        var schedule = host.Db(db => db.OutputSchedules.Single());
        Assert.Equal(("Window", "Daily", true), (schedule.ScheduleMode, schedule.RecurrenceType, schedule.IsEnabled));
        // The output is expected to turn on within 10 seconds of saving.
        await Wait.Until(() => host.Db(db => db.RoleOutputs.Single().Status), seconds: 10);

        var manage = ctx.Render<ManageSchedule>(p => p.Add(x => x.ScheduleId, schedule.ScheduleId));
        // The end is four seconds ahead, written in the datetime-local format with seconds.
        var endsAt = DateTime.Now.AddSeconds(4);
        manage.Find("input[type=datetime-local]").Change(endsAt.ToString("yyyy-MM-ddTHH:mm:ss"));
        manage.Find(".save-btn").Click();
        manage.WaitForAssertion(() => Assert.Contains("Schedule updated successfully.", manage.Markup));

        // The output must go off by the end time, and not more than one second early, and the
        // schedule itself must be disabled.
        await Wait.Until(() => !host.Db(db => db.RoleOutputs.Single().Status), seconds: 15);
        Assert.True(DateTime.Now >= endsAt.AddMilliseconds(-1000));
        Assert.False(host.Db(db => db.OutputSchedules.Single().IsEnabled));
    }

    [Fact]
    public async Task EveryOutputGoesOffWhileLicenceAndTrialAreInactive()
    {
        // No licence state is seeded, so neither a licence nor a trial is active, and the stored
        // on state must be cleared within 10 seconds.
        using var host = new AppHost().Seed(new Role { Name = "Garden" },
            new RoleOutput { RoleId = 1, Name = "Pump", GpioPin = 4, Status = true });
        host.CreateClient();

        await Wait.Until(() => !host.Db(db => db.RoleOutputs.Single().Status), seconds: 10);
    }

    [Fact]
    public async Task BoardGoesOfflineAndOnlineWithAlertMails()
    {
        var port = Wait.FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        using var host = new AppHost().Seed(Wait.Mail(port),
            new Role { Name = "Garden", Status = "Online", EmailNotificationsEnabled = true },
            new BoardDevice { RoleId = 1, LastSeen = DateTime.Now.AddSeconds(-20), IsOnline = true });
        var client = host.CreateClient();

        // LastEmailAlertStatus reaching Offline shows that the offline alert was dealt with;
        // exactly one mail has arrived by then.
        await Wait.Until(() => host.Db(db => db.Roles.Single().LastEmailAlertStatus) == "Offline", seconds: 10);
        Assert.Equal("A-HAP - Role Offline: Garden", smtp.ReceivedEmail.Single().Subject);
        Assert.Equal(("Offline", false), host.Db(db => (db.Roles.Single().Status, db.BoardDevices.Single().IsOnline)));

        // One poll for role 1 brings the board back, and an Online alert mail follows.
        await client.GetStringAsync("/api/esp/outputs?board=1");
        await Wait.Until(() => host.Db(db => db.Roles.Single().LastEmailAlertStatus) == "Online", seconds: 10);
        Assert.Contains("A-HAP - Role Online: Garden", smtp.ReceivedEmail.Select(m => m.Subject));
        Assert.Equal("Online", host.Db(db => db.Roles.Single().Status));
    }
}
