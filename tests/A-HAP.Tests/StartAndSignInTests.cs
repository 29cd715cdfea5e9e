/*
 * Exercises the program's startup and sign-in through a real host on a fresh temporary data
 * folder. The first test checks the rows written on first start. The second drives the login form
 * over HTTP and reads each response's redirect by hand, to check return URLs, the persistent
 * cookie and the lockout after repeated wrong passwords.
 */
using System.Net;
using System.Text.RegularExpressions;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ESP32_Controller.Tests;

public class StartAndSignInTests
{
    [Fact]
    public void FreshDataFolderGetsDatabaseAdminAndSettingsRows()
    {
        using var host = new AppHost();
        // Creating the client starts the host, which creates the database and its first rows;
        // before this the data folder holds no database.
        host.CreateClient();

        Assert.True(File.Exists(Path.Combine(host.DataDir, "a-hap.db")));
        var admin = host.Db(db => db.AppUsers.Single());
        Assert.Equal(("admin", "admin@local", "Admin", true), (admin.Username, admin.Email, admin.Role, admin.IsActive));
        Assert.True(PasswordService.VerifyPassword("Admin123!", admin.PasswordHash));
        Assert.False(host.Db(db => db.EmailSettings.Single().IsEnabled));
        Assert.True(host.Db(db => db.BugReportSettings.Single().IsEnabled));
    }

    [Fact]
    public async Task SignInRedirectsToLocalReturnUrlOrShowsTheError()
    {
        using var host = new AppHost();
        // Redirects are not followed, so each response's Location header can be compared directly.
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        async Task<HttpResponseMessage> SignIn(string password, string returnUrl, bool rememberMe)
        {
            var page = await client.GetStringAsync("/login");
            // Each post fetches the login page again and takes the antiforgery token from its
            // hidden field; the same client carries the matching cookie.
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
            var fields = new Dictionary<string, string>
            {
                ["Username"] = "admin",
                ["Password"] = password,
                ["ReturnUrl"] = returnUrl,
                ["__RequestVerificationToken"] = token
            };
            // When unticked, RememberMe is left out of the form, as a browser omits an unchecked
            // checkbox.
            if (rememberMe)
                fields["RememberMe"] = "true";
            return await client.PostAsync("/login", new FormUrlEncodedContent(fields));
        }

        var wrong = await SignIn("wrong", "/all-roles", rememberMe: false);
        Assert.Equal("/login?error=invalid", wrong.Headers.Location!.OriginalString);
        Assert.Contains("Incorrect username/email or password.", await client.GetStringAsync("/login?error=invalid"));
        // The failed sign-in left no session, so the protected page still answers with a redirect.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/all-roles")).StatusCode);

        var unticked = await SignIn("Admin123!", "/all-roles", rememberMe: false);
        Assert.Equal("/all-roles", unticked.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/all-roles")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/settings/email-settings")).StatusCode);

        await client.PostAsync("/logout", null);
        // "//elsewhere.example" is a protocol-relative URL to another host, so the expected
        // redirect falls back to "/".
        var ticked = await SignIn("Admin123!", "//elsewhere.example", rememberMe: true);
        Assert.Equal("/", ticked.Headers.Location!.OriginalString);
        // An expires attribute marks a persistent cookie, which only the ticked sign-in is
        // expected to set.
        Assert.Contains("expires=", string.Join(";", ticked.Headers.GetValues("Set-Cookie")));

        // The sign-in above cleared the first wrong password, so four more still let it in; a
        // fifth in a row locks the account, even against the right password, until the lockout ends.
        await client.PostAsync("/logout", null);
        for (var i = 0; i < 4; i++)
            await SignIn("wrong", "/", rememberMe: false);
        Assert.Equal("/", (await SignIn("Admin123!", "/", rememberMe: false)).Headers.Location!.OriginalString);
        await client.PostAsync("/logout", null);
        for (var i = 0; i < 5; i++)
            await SignIn("wrong", "/", rememberMe: false);
        Assert.Equal("/login?error=invalid", (await SignIn("Admin123!", "/", rememberMe: false)).Headers.Location!.OriginalString);
        host.Db(db =>
        {
            // Setting the lockout end one second in the past ends the lockout without waiting for
            // it.
            db.AppUsers.Single().LockoutEndUtc = DateTime.UtcNow.AddSeconds(-1);
            return db.SaveChanges();
        });
        Assert.Equal("/", (await SignIn("Admin123!", "/", rememberMe: false)).Headers.Location!.OriginalString);
    }
}
