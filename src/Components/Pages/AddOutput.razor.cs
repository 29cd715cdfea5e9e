/*
 * A Blazor page component that shows a form for adding a RoleOutput to the role named in the
 * route, then saves it and returns to that role's management page. OnInitialized stamps the
 * route's RoleId onto the single Output instance. BuildRenderTree binds the name, GPIO pin and
 * type inputs straight to that instance. SaveOutput validates the name, adds the instance to
 * AppDbContext and saves it, showing any exception text in Message. The three back and cancel
 * controls all call GoBack, which leaves without saving.
 */
using System.Globalization;
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ESP32_Controller.Components.Pages
{
    [Authorize]
    [Route("/add-output/{roleId:int}")]
    [AddOutput.InteractiveServerRenderMode]
    public class AddOutput : ComponentBase
    {
        /// <summary>
        /// This valueless attribute goes on the elements and inside the raw markup strings so that
        /// component-scoped CSS selectors match them; the stylesheet's selectors depend on this
        /// exact name.
        /// </summary>
        private const string ScopeId = "b-8l6ij3y11y";

        /// <summary>
        /// Each string is both the option's value and its label, so a pick from the select writes
        /// one of these exact strings into Output.Type.
        /// </summary>
        private static readonly string[] OutputTypes = { "Relay", "PWM", "Sensor" };

        /// <summary>
        /// Filled from the route segment; the int constraint means a non-numeric segment does not
        /// match this page.
        /// </summary>
        [Parameter]
        public int RoleId { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private AppDbContext Db { get; set; } = default!;

        /// <summary>
        /// The form's inputs write into this instance, and SaveOutput adds this same object to the
        /// context.
        /// </summary>
        private RoleOutput Output = new();
        /// <summary>
        /// Disables the save button, switches its label to SAVING..., and makes SaveOutput return
        /// at once.
        /// </summary>
        private bool IsSaving;
        /// <summary>
        /// Only rendered when it holds non-whitespace text.
        /// </summary>
        private string Message = string.Empty;

        /// <summary>
        /// Each builder call has a fixed sequence number that the renderer uses to diff renders, so
        /// the option loop repeats 65 to 68 for every entry. Any new call needs a number that keeps
        /// the order increasing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Add Output")));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "add-output-page");
            builder.AddAttribute(4, ScopeId);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "add-output-card");
            builder.AddAttribute(7, ScopeId);

            // Header with breadcrumb, title and cancel button
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "header");
            builder.AddAttribute(10, ScopeId);

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, ScopeId);

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "breadcrumb");
            builder.AddAttribute(15, ScopeId);

            builder.OpenElement(16, "a");
            builder.AddAttribute(17, "href", "/manage-role/" + RoleId.ToString());
            // Stops the browser from following the href so GoBack does the navigation, while the
            // href still gives the link a real target.
            builder.AddEventPreventDefaultAttribute(18, "onclick", true);
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(20, ScopeId);
            builder.AddContent(21, "Back to Role");
            builder.CloseElement();

            // Markup content is inserted without encoding, which is why only constant text and
            // ScopeId go into these strings.
            builder.AddMarkupContent(22,
                $"\n<span class=\"sep\" {ScopeId}>›</span>\n<span {ScopeId}>Add Output</span>");
            builder.CloseElement();

            builder.AddMarkupContent(23,
                $"\n<h1 {ScopeId}>ADD NEW OUTPUT</h1>\n<p class=\"subtitle\" {ScopeId}>Create a new output for this role</p>");
            builder.CloseElement();

            builder.AddMarkupContent(24, "\n");

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "back-btn");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(28, ScopeId);
            builder.AddContent(29, "CANCEL");
            builder.CloseElement();

            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(Message))
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "message");
                builder.AddAttribute(32, ScopeId);
                builder.AddContent(33, Message);
                builder.CloseElement();
            }

            // Input fields
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "details-grid");
            builder.AddAttribute(36, ScopeId);

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "detail-box");
            builder.AddAttribute(39, ScopeId);
            builder.AddMarkupContent(40, $"<label {ScopeId}>Name</label>\n");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "class", "form-input");
            // Bind pattern: value shows the current field, onchange writes it back, and
            // SetUpdatesAttributeName tells the renderer that the event updates value, so the diff
            // does not treat the typed text as stale.
            builder.AddAttribute(43, "value", BindConverter.FormatValue(Output.Name));
            builder.AddAttribute(44, "onchange",
                EventCallback.Factory.CreateBinder(this, (string value) => Output.Name = value, Output.Name));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(45, ScopeId);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "detail-box");
            builder.AddAttribute(48, ScopeId);
            builder.AddMarkupContent(49, $"<label {ScopeId}>GPIO Pin</label>\n");
            builder.OpenElement(50, "input");
            builder.AddAttribute(51, "type", "number");
            builder.AddAttribute(52, "class", "form-input");
            // Format and parse both use the invariant culture so the number round-trips; if the
            // text cannot be parsed as an int, for example an empty box, the binder keeps
            // GpioPin's previous value.
            builder.AddAttribute(53, "value", BindConverter.FormatValue(Output.GpioPin, CultureInfo.InvariantCulture));
            builder.AddAttribute(54, "onchange",
                EventCallback.Factory.CreateBinder(this, (int value) => Output.GpioPin = value, Output.GpioPin, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(55, ScopeId);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "detail-box full-width");
            builder.AddAttribute(58, ScopeId);
            builder.AddMarkupContent(59, $"<label {ScopeId}>Type</label>\n");
            builder.OpenElement(60, "select");
            builder.AddAttribute(61, "class", "form-select");
            builder.AddAttribute(62, "value", BindConverter.FormatValue(Output.Type));
            builder.AddAttribute(63, "onchange",
                EventCallback.Factory.CreateBinder(this, (string value) => Output.Type = value, Output.Type));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(64, ScopeId);
            foreach (var outputType in OutputTypes)
            {
                builder.OpenElement(65, "option");
                builder.AddAttribute(66, "value", outputType);
                builder.AddAttribute(67, ScopeId);
                builder.AddContent(68, outputType);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Save and cancel buttons
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "action-row");
            builder.AddAttribute(71, ScopeId);

            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "save-btn");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveOutput));
            // A true boolean renders the disabled attribute and false leaves it out, so the button
            // re-enables once IsSaving is reset.
            builder.AddAttribute(75, "disabled", IsSaving);
            builder.AddAttribute(76, ScopeId);
            builder.AddContent(77, IsSaving ? "SAVING..." : "CREATE OUTPUT");
            builder.CloseElement();

            builder.AddMarkupContent(78, "\n");

            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "delete-cancel-btn");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(82, ScopeId);
            builder.AddContent(83, "CANCEL");
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Runs once before the first render, so the form's instance is already tied to the
            // role when it is saved.
            Output.RoleId = RoleId;
        }

        private async Task SaveOutput()
        {
            // A second click can arrive before the disabled button has rendered.
            if (IsSaving)
                return;

            // Only whitespace or empty names are rejected here; pin and type are saved as they
            // stand.
            if (string.IsNullOrWhiteSpace(Output.Name))
            {
                Message = "Output name is required.";
                return;
            }

            // Set before the await so the render at the first await point shows the disabled
            // button.
            IsSaving = true;
            Message = string.Empty;

            // Output is the instance the form is bound to, so the tracked entity carries whatever
            // the inputs hold at this moment, and a retry after a failed save saves that same one.
            Db.RoleOutputs.Add(Output);
            try
            {
                await Db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // The return skips navigation, and the finally block still runs, so the user can
                // correct the input and try again.
                Message = "Error: " + ex.Message;
                return;
            }
            finally
            {
                // Runs on both success and failure, so the button is never left disabled after an
                // attempt.
                IsSaving = false;
            }

            // Navigation only happens after SaveChangesAsync completes; if it throws, the page
            // stays with the error shown.
            Nav.NavigateTo($"/manage-role/{RoleId}");
        }

        /// <summary>
        /// Shared by the breadcrumb link and both cancel buttons; whatever the inputs hold is
        /// discarded because nothing is added to the context.
        /// </summary>
        private void GoBack()
        {
            Nav.NavigateTo($"/manage-role/{RoleId}");
        }

        /// <summary>
        /// Supplies InteractiveServer to the class-level attribute, so the component's event
        /// handlers run over a live server connection; without it the click and change callbacks
        /// would not fire.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
