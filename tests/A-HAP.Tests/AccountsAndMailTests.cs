/*
 * End-to-end tests of accounts, mail settings and bug-report mail. Each test builds an AppHost,
 * renders pages in bUnit contexts taken from host.Pages, and reads results back from the database
 * through host.Db. Tests that send mail first start a netDumbster SMTP server on a free port, then
 * aim the stored settings at it, either through the settings page or by seeding Wait.Mail(port).
 * FailingPath is plugged into the host's services so that one request fails on purpose.
 */
using System.Text.RegularExpressions;
using Bunit;
using ESP32_Controller.Components.Pages;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;

namespace ESP32_Controller.Tests;

public class AccountsAndMailTests
{
    [Fact]
    public async Task EmailSettingsSendTheTestMailAndSaveThePortOfTheNextStart()
    {
        // The same free port is used by the SMTP server and by the settings typed below, so the
        // test mail reaches the local server.
        var port = Wait.FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        using var host = new AppHost();
        using var ctx = host.Pages(1);
        var page = ctx.Render<EmailSettings>();

        page.Find("#smtpHost").Change("127.0.0.1");
        page.Find("#smtpPort").Change(port.ToString());
        page.Find("#encryptionMode").Change("None");
        page.Find("#senderEmail").Change("server@a-hap.test");
        page.Find("#username").Change("mailer");
        page.Find("#secret").Change("secret");
        page.Find("#isEnabled").Change("true");
        page.Find("#notificationEmail").Change("owner@a-hap.test");
        // The web port typed here is checked at the end, in a second host started on the same data
        // directory, not in this one.
        page.Find("#webPort").Change("6123");
        // Only the test button is pressed, never a save, yet the assertions below find the SMTP
        // host stored, so this click persists the form.
        page.Find(".test-btn").Click();

        page.WaitForAssertion(() => Assert.Contains("Test email sent successfully to owner@a-hap.test.", page.Markup));
        // Single() also proves that exactly one mail arrived.
        Assert.Equal("A-HAP - Test Email", smtp.ReceivedEmail.Single().Subject);
        Assert.Equal("127.0.0.1", host.Db(db => db.EmailSettings.Single().SmtpHost));

        // The second host reads the saved settings from the shared data directory, and the port
        // 6123 entered on the page shows up in its urls setting.
        using var nextStart = new AppHost(host.DataDir);
        Assert.Equal("http://0.0.0.0:6123", nextStart.Services.GetRequiredService<IConfiguration>()["urls"]);
    }

    [Fact]
    public async Task ForgotPasswordMailsALinkThatResetsThePasswordOnce()
    {
        var port = Wait.FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        // The seeded admin is the only user and the only known address.
        using var host = new AppHost().Seed(Wait.Mail(port));
        using var ctx = host.Pages();

        var forgot = ctx.Render<ForgotPassword>();
        // An unknown address gets a neutral message, and the zero count shows that no mail is
        // sent.
        forgot.Find("#email").Input("nobody@a-hap.test");
        forgot.Find(".send-btn").Click();
        forgot.WaitForAssertion(() => Assert.Contains("If the email exists, a reset link has been sent.", forgot.Markup));
        Assert.Equal(0, smtp.ReceivedEmailCount);

        forgot.Find("#email").Input("admin@local");
        forgot.Find(".send-btn").Click();
        forgot.WaitForAssertion(() => Assert.Contains("Reset email sent.", forgot.Markup));
        var mail = smtp.ReceivedEmail.Single();
        Assert.Equal("Password Reset", mail.Subject);
        // The body is quoted-printable. Joining soft line breaks ("=\r\n") and turning "=3D" back
        // into "=" restores the link; for example "token=3Dab=\r\ncd" becomes "token=abcd".
        var body = mail.Data.Replace("=\r\n", "").Replace("=3D", "=");
        // The token runs from "reset-password?token=" up to the first quote, whitespace or '<'. It
        // is unescaped here so it can be escaped exactly once for each request below.
        var token = Uri.UnescapeDataString(Regex.Match(body, "reset-password\\?token=([^\"\\s<]+)").Groups[1].Value);

        // The link opens, signed out, as an interactive page, so its button works.
        Assert.Contains("<!--Blazor:{\"type\":\"server\"",
            await host.CreateClient().GetStringAsync("/reset-password?token=" + Uri.EscapeDataString(token)));

        // Two passes use the same token: the first reset must succeed and the second must be
        // refused, so a token works only once.
        for (var use = 1; use <= 2; use++)
        {
            // Navigating first sets the current URI, so ResetPassword finds the token in the query
            // string just as it would from a mailed link.
            ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/reset-password?token=" + Uri.EscapeDataString(token));
            var reset = ctx.Render<ResetPassword>();
            reset.Find("#password").Input("NewSecret1!");
            reset.Find("#confirmPassword").Input("NewSecret1!");
            reset.Find(".reset-btn").Click();
            reset.WaitForAssertion(() => Assert.Contains(
                use == 1 ? "Password has been reset successfully." : "Invalid or expired token.", reset.Markup));
        }

        // The stored hash verifies against the new password, so the successful pass really saved
        // it.
        Assert.True(PasswordService.VerifyPassword("NewSecret1!", host.Db(db => db.AppUsers.Single()).PasswordHash));
    }

    [Fact]
    public void UsersAreAddedEditedWithoutAPasswordAndDeletedByTheRules()
    {
        using var host = new AppHost();
        using var ctx = host.Pages(1);

        var add = ctx.Render<AddUser>();
        add.Find("#username").Change("maria");
        add.Find("#email").Change("maria@a-hap.test");
        add.Find("#password").Change("Maria123!");
        add.Find("#confirmPassword").Change("Maria123!");
        add.Find("form").Submit();
        // The user is looked up by name because the seeded admin is also in the table.
        var maria = host.Db(db => db.AppUsers.Single(u => u.Username == "maria"));
        Assert.Equal(("Admin", true), (maria.Role, PasswordService.VerifyPassword("Maria123!", maria.PasswordHash)));

        // The edit form is submitted without any password, and the stored hash must stay the same.
        var edit = ctx.Render<EditUser>(p => p.Add(x => x.UserId, maria.UserId));
        edit.Find("#email").Change("maria@home.test");
        edit.Find("form").Submit();
        var edited = host.Db(db => db.AppUsers.Single(u => u.Username == "maria"));
        Assert.Equal("maria@home.test", edited.Email);
        Assert.Equal(maria.PasswordHash, edited.PasswordHash);

        var list = ctx.Render<UserManagement>();
        // Find returns the first delete button, which is the seeded admin's, and it carries the
        // reason the default admin cannot be deleted.
        Assert.Contains("The default admin account cannot be deleted.", list.Find(".delete-btn").OuterHtml);
        // A second context for maria renders the same list; the button for her own account must
        // carry the refusal for the signed-in account.
        using var asMaria = host.Pages(maria.UserId, "maria");
        var own = asMaria.Render<UserManagement>();
        Assert.Contains("You cannot delete the account you are currently signed in with.",
            own.FindAll(".delete-btn").Select(b => b.OuterHtml).Aggregate((a, b) => a + b));

        // In the admin's list the first delete button that is not disabled is maria's. Deleting
        // then needs a second click on Confirm Delete.
        list.FindAll(".delete-btn").First(b => !b.HasAttribute("disabled")).Click();
        list.FindAll("button").First(b => b.TextContent.Contains("Confirm Delete")).Click();
        list.WaitForAssertion(() => Assert.Contains("User 'maria' deleted successfully.", list.Markup));
        Assert.Equal(1, host.Db(db => db.AppUsers.Count()));
    }

    [Fact]
    public void MySecurityChangesTheOwnPassword()
    {
        using var host = new AppHost();
        using var ctx = host.Pages(1);
        var page = ctx.Render<MySecurity>();

        // The seeded admin's current password must be given before the new password and its
        // confirmation are accepted.
        page.Find("#currentPassword").Change("Admin123!");
        page.Find("#newPassword").Change("Changed456!");
        page.Find("#confirmPassword").Change("Changed456!");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.Contains("Your password was updated successfully.", page.Markup));
        Assert.True(PasswordService.VerifyPassword("Changed456!", host.Db(db => db.AppUsers.Single()).PasswordHash));
    }

    [Fact]
    public async Task RequestErrorsAreMailedOnlyWhileBugReportsAreOn()
    {
        var port = Wait.FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        using var host = new AppHost().Seed(Wait.Mail(port));
        // FailingPath is added as a startup filter, so /boom fails inside the host's own request
        // pipeline.
        host.TestServices = services => services.AddTransient<IStartupFilter, FailingPath>();
        var client = host.CreateClient();

        // The program's error handling turns the exception into its error page instead of a failed
        // request.
        var errorPage = await client.GetAsync("/boom");
        Assert.Contains("An error occurred while processing your request.", await errorPage.Content.ReadAsStringAsync());
        // The bug-report mail is polled for rather than expected at once; its body names the
        // failing path.
        await Wait.Until(() => smtp.ReceivedEmailCount == 1);
        Assert.Equal("A-HAP - Bug Report", smtp.ReceivedEmail.Single().Subject);
        Assert.Contains("Path: /boom", smtp.ReceivedEmail.Single().Data);

        using var ctx = host.Pages(1);
        var settings = ctx.Render<Settings>();
        // Turning bug reports off on the Settings page is the only change between the two failing
        // requests.
        settings.Find(".bug-toggle-btn").Click();
        settings.WaitForAssertion(() => Assert.Contains("Bug reports are now disabled.", settings.Markup));

        await client.GetAsync("/boom");
        // Because no mail is expected, the test can only wait a fixed half second and then check
        // that the count is still one.
        await Task.Delay(500);
        Assert.Equal(1, smtp.ReceivedEmailCount);
    }

    /// <summary>
    /// Answers /boom with an unhandled exception, behind the program's own pipeline.
    /// </summary>
    private sealed class FailingPath : IStartupFilter
    {
        /// <summary>
        /// next(app) runs first, so the program's pipeline, including its error handling, is built
        /// before the failing endpoint. app.Run then ends the chain and throws for every request
        /// that reaches it, with the path in the exception message.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            next(app);
            app.Run(context => throw new InvalidOperationException("Test failure at " + context.Request.Path));
        };
    }
}
