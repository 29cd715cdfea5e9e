/*
 * Renders a page with a form that creates a new application user and stores it through Entity
 * Framework Core. BuildRenderTree lays out the header, the back button and an optional message,
 * then gives an EditForm the BuildFormContent fragment, which calls AddTextField once for each of
 * the four text inputs. When data-annotation validation passes, HandleValidSubmit checks that the
 * two passwords match and that the username and email are not taken, then hashes the password,
 * saves the row and returns to the user list. The Model, IsSaving and Message fields hold the
 * state that the handlers change and the next render reads.
 */
using ESP32_Controller.Models;
using ESP32_Controller.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace ESP32_Controller.Components.Pages;

[Authorize]
[Route("/settings/user-management/add")]
[AddUser.InteractiveServerRenderMode]
public class AddUser : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute on every element this component emits, including those inside the
    /// markup strings below, so styling keyed on that attribute reaches them.
    /// </summary>
    private const string Scope = "b-beij5xc5f9";

    /// <summary>
    /// Static markup added as one raw block, so Blazor does not diff its inner elements.
    /// </summary>
    private const string HeaderMarkup =
        "<div " + Scope + ">" +
        "<div class=\"breadcrumb\" " + Scope + ">" +
        "<a href=\"/\" " + Scope + ">Home</a> " +
        "<span class=\"sep\" " + Scope + ">›</span> " +
        "<a href=\"/settings\" " + Scope + ">Settings</a> " +
        "<span class=\"sep\" " + Scope + ">›</span> " +
        "<a href=\"/settings/user-management\" " + Scope + ">User Management</a> " +
        "<span class=\"sep\" " + Scope + ">›</span> " +
        "<span " + Scope + ">Add New User</span></div> " +
        "<h1 " + Scope + ">Add New User</h1> " +
        "<p class=\"subtitle\" " + Scope + ">" +
        "Create a new application user. All users are administrators in this version." +
        "</p></div> ";

    /// <summary>
    /// The role input is read-only and bound to nothing; the saved role is set in
    /// HandleValidSubmit, not read from this input.
    /// </summary>
    private const string RoleMarkup =
        "<div class=\"detail-box\" " + Scope + ">" +
        "<label for=\"role\" " + Scope + ">Role</label> " +
        "<input id=\"role\" class=\"form-input\" value=\"Admin\" readonly " + Scope + "></div>";

    /// <summary>
    /// InputSelect&lt;bool&gt; parses these option values into Model.IsActive.
    /// </summary>
    private const string StatusOptionsMarkup =
        "<option value=\"true\" " + Scope + ">Active</option> " +
        "<option value=\"false\" " + Scope + ">Inactive</option>";

    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// HandleValidSubmit creates a context from this factory for each submit and disposes it when
    /// the submit ends.
    /// </summary>
    [Inject] private IDbContextFactory<Data.AppDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Not readonly, because ResetForm replaces the whole instance.
    /// </summary>
    private AddUserInputModel Model = new();
    /// <summary>
    /// While true, the submit and reset buttons are disabled and the submit label shows progress.
    /// </summary>
    private bool IsSaving;
    /// <summary>
    /// Rendered above the form only when it is not null or whitespace.
    /// </summary>
    private string? Message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Add New User")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "add-user-page");
        // A one-argument AddAttribute emits a valueless attribute named after the Scope string.
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "add-user-card");
        builder.AddAttribute(8, Scope);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "header");
        builder.AddAttribute(11, Scope);
        builder.AddMarkupContent(12, HeaderMarkup);

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "back-btn");
        // Passing this as the receiver makes the component re-render after the handler runs.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddAttribute(17, Scope);
        builder.AddContent(18, "Back to User Management");
        builder.CloseElement();
        builder.CloseElement();

        // The sequence numbers inside this branch stay fixed whether or not it runs, so Blazor can
        // match elements between renders.
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "message");
            builder.AddAttribute(21, Scope);
            builder.AddContent(22, Message);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(23);
        builder.AddComponentParameter(24, "Model", Model);
        builder.AddComponentParameter(25, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
        // The EditContext argument is ignored; the method group BuildFormContent becomes the
        // fragment, and it reads Model directly.
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<ValidationSummary>(1);
        builder.AddComponentParameter(2, "class", "validation-summary");
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "details-grid");
        builder.AddAttribute(5, Scope);

        // Each call gets its own sequence number because AddTextField wraps its output in a
        // region.
        AddTextField(builder, 6, "username", "Username", null,
            Model.Username, value => Model.Username = value, () => Model.Username);
        AddTextField(builder, 7, "email", "Email", null,
            Model.Email, value => Model.Email = value, () => Model.Email);
        AddTextField(builder, 8, "password", "Password", "password",
            Model.Password, value => Model.Password = value, () => Model.Password);
        AddTextField(builder, 9, "confirmPassword", "Confirm Password", "password",
            Model.ConfirmPassword, value => Model.ConfirmPassword = value, () => Model.ConfirmPassword);

        builder.AddMarkupContent(10, RoleMarkup);

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "detail-box");
        builder.AddAttribute(13, Scope);
        builder.AddMarkupContent(14, "<label for=\"isActive\" " + Scope + ">Status</label>");
        // The option values "true" and "false" are parsed into the bool that ValueChanged writes
        // back to Model.IsActive.
        builder.OpenComponent<InputSelect<bool>>(15);
        builder.AddComponentParameter(16, "id", "isActive");
        builder.AddComponentParameter(17, "class", "form-select");
        builder.AddComponentParameter(18, "Value", Model.IsActive);
        builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Model.IsActive = value));
        builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<bool>>)(() => Model.IsActive));
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(options => options.AddMarkupContent(22, StatusOptionsMarkup)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "action-row");
        builder.AddAttribute(25, Scope);

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "submit");
        builder.AddAttribute(28, "class", "save-btn");
        // Blazor leaves out a bool attribute when its value is false, so the button is enabled
        // unless a save is running.
        builder.AddAttribute(29, "disabled", IsSaving);
        builder.AddAttribute(30, Scope);
        builder.AddContent(31, IsSaving ? "Creating User..." : "Create User");
        builder.CloseElement();

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "delete-cancel-btn");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
        builder.AddAttribute(36, "disabled", IsSaving);
        builder.AddAttribute(37, Scope);
        builder.AddContent(38, "Reset");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion starts a separate sequence space, so every call can reuse sequence numbers 0 to
    /// 12 without clashing with the caller or with other calls.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string id, string label, string? type,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "detail-box");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, "<label for=\"" + id + "\" " + Scope + ">" + label + "</label>");

        builder.OpenComponent<InputText>(4);
        builder.AddComponentParameter(5, "id", id);
        // When type is null the attribute is left off, so the browser uses its default input type.
        if (type != null)
        {
            builder.AddComponentParameter(6, "type", type);
        }
        builder.AddComponentParameter(7, "class", "form-input");
        builder.AddComponentParameter(8, "Value", value);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(10, "ValueExpression", valueExpression);
        builder.CloseComponent();

        // Shows only the errors for the field that valueExpression names, the same expression the
        // input uses.
        builder.OpenComponent<ValidationMessage<string>>(11);
        builder.AddComponentParameter(12, "For", valueExpression);
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Runs only after the DataAnnotationsValidator accepts the model.
    /// </summary>
    private async Task HandleValidSubmit()
    {
        Message = null;

        // ConfirmPassword has no attribute that compares it with Password, so the match is checked
        // here instead.
        if (Model.Password != Model.ConfirmPassword)
        {
            Message = "Password and Confirm Password do not match.";
            return;
        }

        // The first await below lets Blazor re-render, so the disabled buttons and the progress
        // label show while the database work runs.
        IsSaving = true;

        try
        {
            await using var db = await DbFactory.CreateDbContextAsync();

            // Trimmed input is compared with the stored values; "alice " is looked up as "alice",
            // the same value that would be saved.
            var usernameExists = await db.AppUsers
                .AnyAsync(x => x.Username == Model.Username.Trim());

            if (usernameExists)
            {
                Message = "That username already exists.";
                // Returning inside the try still runs finally, so IsSaving is cleared on every
                // path.
                return;
            }

            var emailExists = await db.AppUsers
                .AnyAsync(x => x.Email == Model.Email.Trim());

            if (emailExists)
            {
                Message = "That email address already exists.";
                return;
            }

            var user = new AppUser
            {
                Username = Model.Username.Trim(),
                Email = Model.Email.Trim(),
                PasswordHash = PasswordService.HashPassword(Model.Password),
                Role = "Admin",
                IsActive = Model.IsActive,
                CreatedAt = DateTime.UtcNow
            };

            db.AppUsers.Add(user);

            await db.SaveChangesAsync();

            // Navigation happens only after SaveChangesAsync succeeds; a thrown exception skips it
            // and sets Message instead.
            Nav.NavigateTo("/settings/user-management");
        }
        catch (Exception ex)
        {
            Message = "Failed to create user: " + ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    private void ResetForm()
    {
        Message = null;
        // A new Model instance makes EditForm build a fresh EditContext, which also clears the
        // earlier validation messages.
        Model = new AddUserInputModel();
    }

    private void GoBack()
    {
        Nav.NavigateTo("/settings/user-management");
    }

    /// <summary>
    /// Holds the form values; the attributes here are what DataAnnotationsValidator checks before
    /// HandleValidSubmit is called.
    /// </summary>
    private sealed class AddUserInputModel
    {
        [Required(ErrorMessage = "Username is required.")]
        [StringLength(100, ErrorMessage = "Username must be 100 characters or less.")]
        public string Username { get; set; } = string.Empty;

        [Required(ErrorMessage = "Email is required.")]
        [EmailAddress(ErrorMessage = "Enter a valid email address.")]
        [StringLength(200, ErrorMessage = "Email must be 200 characters or less.")]
        public string Email { get; set; } = string.Empty;

        [Required(ErrorMessage = "Password is required.")]
        [StringLength(100, MinimumLength = 6, ErrorMessage = "Password must be at least 6 characters.")]
        public string Password { get; set; } = string.Empty;

        [Required(ErrorMessage = "Confirm Password is required.")]
        public string ConfirmPassword { get; set; } = string.Empty;

        /// <summary>
        /// New users start as Active unless the status select is changed.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Gives the page the InteractiveServer render mode, so its event handlers run on the server
    /// over a live connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
