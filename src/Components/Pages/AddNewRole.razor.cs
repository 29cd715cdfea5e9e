/*
 * Renders an authorized page at /add-new-role with a form for a new role's name and description.
 * Typed values flow into a page-local RoleModel through InputText and InputTextArea bindings. When
 * EditForm reports a valid submit, CreateRole copies them into a Role entity, saves it through the
 * injected AppDbContext, and navigates to the role list. On a save error the page stays open,
 * shows the error under the form and clears the context's change tracker.
 */
using System.Linq.Expressions;
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ESP32_Controller.Components.Pages
{
    [Authorize]
    [Route("/add-new-role")]
    [AddNewRole.InteractiveServerMode]
    public class AddNewRole : ComponentBase
    {
        /// <summary>
        /// Valueless attribute that makes this page's scoped stylesheet rules match. The token also
        /// appears literally in the raw markup strings, so both must stay equal.
        /// </summary>
        private const string ScopeId = "b-957xmv51jb";

        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private AppDbContext Db { get; set; } = default!;

        // Model bound to the EditForm
        private RoleModel roleModel = new RoleModel();

        /// <summary>
        /// Holds only error text. It starts empty and is set solely in CreateRole's catch block,
        /// since a successful save leaves the page.
        /// </summary>
        private string Message = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Create New Automation Role")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            OpenScopedElement(builder, 4, "div", "role-page");
            OpenScopedElement(builder, 7, "div", "role-card");

            OpenScopedElement(builder, 10, "div", "role-header");
            OpenScopedElement(builder, 13, "div", "breadcrumb");
            builder.OpenElement(16, "a");
            builder.AddAttribute(17, "href", "/all-roles");
            // Suppresses the browser's own navigation for this link so that NavigateToAllRoles
            // handles the click, while the href remains on the element.
            builder.AddEventPreventDefaultAttribute(18, "onclick", true);
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToAllRoles));
            builder.AddAttribute(20, ScopeId);
            builder.AddContent(21, "All Roles");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n");
            builder.AddMarkupContent(23, "<span class=\"sep\" b-957xmv51jb>›</span>\r\n");
            builder.AddMarkupContent(24, "<span b-957xmv51jb>Create</span>");
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n\r\n");
            builder.AddMarkupContent(26, "<h1 b-957xmv51jb>CREATE NEW AUTOMATION ROLE</h1>\r\n");
            builder.AddMarkupContent(27, "<p class=\"subtitle\" b-957xmv51jb>Add a new role for your automation system</p>");
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n\r\n");

            OpenScopedElement(builder, 29, "div", "form-center");
            builder.OpenComponent<EditForm>(32);
            builder.AddComponentParameter(33, "Model", roleModel);
            // CreateRole runs only through OnValidSubmit, that is, when EditForm's validation of
            // roleModel reports no errors.
            builder.AddComponentParameter(34, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, CreateRole));
            // The EditContext parameter is not used by the child content; the fields read and
            // write roleModel directly.
            builder.AddAttribute(35, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                OpenScopedElement(form, 36, "div", "detail-box");
                form.AddMarkupContent(39, "<label for=\"newRoleName\" b-957xmv51jb>Name</label>\r\n");
                form.OpenComponent<InputText>(40);
                form.AddComponentParameter(41, "id", "newRoleName");
                form.AddComponentParameter(42, "class", "form-input");
                // Value, ValueChanged and ValueExpression together form a two-way binding. The
                // input shows roleModel.Name and writes edits back through the callback, and the
                // expression identifies the field for the form's validation state.
                form.AddComponentParameter(43, "Value", roleModel.Name);
                form.AddComponentParameter(44, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => roleModel.Name = value));
                form.AddComponentParameter(45, "ValueExpression", (Expression<Func<string>>)(() => roleModel.Name));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(46, "\r\n\r\n");

                form.OpenElement(47, "div");
                form.AddAttribute(48, "class", "detail-box full-width");
                form.AddAttribute(49, "style", "margin-top:16px;");
                form.AddAttribute(50, ScopeId);
                form.AddMarkupContent(51, "<label for=\"newRoleDescription\" b-957xmv51jb>Description</label>\r\n");
                form.OpenComponent<InputTextArea>(52);
                form.AddComponentParameter(53, "id", "newRoleDescription");
                form.AddComponentParameter(54, "class", "form-input textarea");
                // Uses the same binding pattern, targeting roleModel.Description.
                form.AddComponentParameter(55, "Value", roleModel.Description);
                form.AddComponentParameter(56, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => roleModel.Description = value));
                form.AddComponentParameter(57, "ValueExpression", (Expression<Func<string>>)(() => roleModel.Description));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(58, "\r\n\r\n");
                // A submit button inside the form, which starts EditForm's validation and submit
                // handling.
                form.AddMarkupContent(59,
                    "<div class=\"action-row\" style=\"margin-top:22px;\" b-957xmv51jb><button type=\"submit\" class=\"save-btn\" b-957xmv51jb>CREATE ROLE</button></div>");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Rendered only when Message is non-blank, which happens after a failed save.
            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "result-message");
                builder.AddAttribute(62, "role", "status");
                builder.AddAttribute(63, ScopeId);
                builder.AddContent(64, Message);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Opens an element with a class and the scope attribute and leaves it open, using sequence
        /// to sequence+2. Callers close it themselves and step their next literal by three, as in
        /// 4, 7, 10, 13.
        /// </summary>
        private static void OpenScopedElement(RenderTreeBuilder builder, int sequence, string elementName, string cssClass)
        {
            builder.OpenElement(sequence, elementName);
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, ScopeId);
        }

        private void NavigateToAllRoles()
        {
            // Client-side navigation to the role list, used by the breadcrumb link.
            Nav.NavigateTo("/all-roles");
        }

        /// <summary>
        /// Invoked on a valid submit; navigation happens only after SaveChangesAsync completes.
        /// </summary>
        private async Task CreateRole()
        {
            try
            {
                // New roles start with status "Offline". Name and description are copied as typed,
                // and are empty strings if left untouched, because RoleModel initializes them that
                // way.
                var newRole = new Role
                {
                    Name = roleModel.Name,
                    Description = roleModel.Description,
                    Status = "Offline"
                };

                Db.Roles.Add(newRole);
                // If saving fails, the catch below stops tracking the added entity, so a later
                // submit on the same page saves only its own.
                await Db.SaveChangesAsync();

                Nav.NavigateTo("/all-roles");
            }
            catch (Exception ex)
            {
                // Shown under the form; the page stays open so the user can edit and resubmit.
                Message = "Error: " + ex.Message;
                Db.ChangeTracker.Clear();
            }
        }

        // Model class used only for this page
        public class RoleModel
        {
            /// <summary>
            /// The empty-string defaults keep the bound values non-null for the input components.
            /// </summary>
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        /// <summary>
        /// Gives this page interactive server rendering, which its click, input and submit handlers
        /// need.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
