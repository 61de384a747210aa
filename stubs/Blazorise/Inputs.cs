// Stand-in for Blazorise (not served here): buttons, inputs, selects and the file picker, raising the ...Changed callbacks that src binds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Blazorise
{
    public class Button : BaseComponent
    {
        [Parameter] public Color Color { get; set; }
        [Parameter] public EventCallback Clicked { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "button", "btn", Color == Color.Default ? null : "btn-" + Color.ToString().ToLower());
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "disabled", Disabled);
            if (Clicked.HasDelegate)
                b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Disabled ? Task.CompletedTask : Clicked.InvokeAsync()));
            b.AddContent(7, ChildContent);
            b.CloseElement();
        }
    }

    public class CloseButton : BaseComponent
    {
        [Parameter] public EventCallback Clicked { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "button", "close");
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Clicked.InvokeAsync()));
            b.AddMarkupContent(6, "&times;");
            b.CloseElement();
        }
    }

    /// <summary>Text input; with ChangeTextOnKeyPress it reports every key, otherwise on change.</summary>
    public class TextEdit : BaseComponent
    {
        [Inject] private BlazoriseOptions Options { get; set; }
        [Parameter] public string Text { get; set; }
        [Parameter] public EventCallback<string> TextChanged { get; set; }
        [Parameter] public Expression<Func<string>> TextExpression { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public int? MaxLength { get; set; }
        [Parameter] public TextRole Role { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "input", "form-control");
            b.AddAttribute(4, "type", Role == TextRole.Password ? "password" : "text");
            b.AddAttribute(5, "value", Text);
            b.AddAttribute(6, "placeholder", Placeholder);
            if (MaxLength.HasValue) b.AddAttribute(7, "maxlength", MaxLength.Value);
            b.AddAttribute(8, Options?.ChangeTextOnKeyPress == true ? "oninput" : "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                Text = e.Value?.ToString();
                return TextChanged.InvokeAsync(Text);
            }));
            b.CloseElement();
        }
    }

    /// <summary>Shared conversion between browser values and TValue.</summary>
    internal static class Values
    {
        public static string Text(object value) => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A handler that parses the browser value, stores it and raises changed; an unparsable value is ignored.</summary>
        public static EventCallback<ChangeEventArgs> Changed<TValue>(object receiver, Action<TValue> store, EventCallback<TValue> changed) =>
            EventCallback.Factory.Create<ChangeEventArgs>(receiver, e =>
            {
                if (!TryParse(e.Value, out TValue v)) return Task.CompletedTask;
                store(v);
                return changed.InvokeAsync(v);
            });

        public static bool TryParse<TValue>(object raw, out TValue value)
        {
            try
            {
                value = (TValue)Convert.ChangeType(raw?.ToString(), Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                value = default;
                return false;
            }
        }
    }

    public class NumericEdit<TValue> : BaseComponent
    {
        [Parameter] public TValue Value { get; set; }
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        [Parameter] public TValue Min { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "input", "form-control");
            b.AddAttribute(4, "type", "number");
            b.AddAttribute(5, "value", Values.Text(Value));
            b.AddAttribute(6, "min", Values.Text(Min));
            b.AddAttribute(7, "oninput", Values.Changed<TValue>(this, v => Value = v, ValueChanged));
            b.CloseElement();
        }
    }

    public class Slider<TValue> : BaseComponent
    {
        [Parameter] public TValue Value { get; set; }
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        [Parameter] public TValue Min { get; set; }
        [Parameter] public TValue Max { get; set; }
        [Parameter] public TValue Step { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "input", "custom-range");
            b.AddAttribute(4, "type", "range");
            b.AddAttribute(5, "min", Values.Text(Min));
            b.AddAttribute(6, "max", Values.Text(Max));
            b.AddAttribute(7, "step", Values.Text(Step));
            b.AddAttribute(8, "value", Values.Text(Value));
            b.AddAttribute(9, "disabled", Disabled);
            b.AddAttribute(10, "oninput", Values.Changed<TValue>(this, v => Value = v, ValueChanged));
            b.CloseElement();
        }
    }

    /// <summary>Checkbox with its label; the root div gets the unmatched attributes (onchange bubbles to it).</summary>
    public class Check<TValue> : BaseComponent
    {
        [Parameter] public TValue Checked { get; set; }
        [Parameter] public EventCallback<TValue> CheckedChanged { get; set; }
        [Parameter] public Expression<Func<TValue>> CheckedExpression { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected virtual string Kind => "form-check";

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "div", Kind);
            b.OpenElement(4, "label");
            b.AddAttribute(5, "class", "form-check-label");
            b.OpenElement(6, "input");
            b.AddAttribute(7, "type", "checkbox");
            b.AddAttribute(8, "class", "form-check-input");
            b.AddAttribute(9, "checked", Checked is bool c && c);
            b.AddAttribute(10, "disabled", Disabled);
            b.AddAttribute(11, "onchange", Values.Changed<TValue>(this, v => Checked = v, CheckedChanged));
            b.CloseElement();
            b.AddContent(12, ChildContent);
            b.CloseElement();
            b.CloseElement();
        }
    }

    public class Switch<TValue> : Check<TValue>
    {
        protected override string Kind => "form-check custom-switch";
    }

    public class Select<TValue> : BaseComponent
    {
        [Parameter] public TValue SelectedValue { get; set; }
        [Parameter] public EventCallback<TValue> SelectedValueChanged { get; set; }
        [Parameter] public bool Disabled { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "select", "custom-select");
            b.AddAttribute(4, "disabled", Disabled);
            b.AddAttribute(5, "value", Values.Text(SelectedValue));
            b.AddAttribute(6, "onchange", Values.Changed<TValue>(this, v => SelectedValue = v, SelectedValueChanged));
            b.OpenComponent<CascadingValue<Select<TValue>>>(7);
            b.AddAttribute(8, "Value", this);
            b.AddAttribute(9, "IsFixed", false);
            b.AddAttribute(10, "ChildContent", ChildContent);
            b.CloseComponent();
            b.CloseElement();
        }
    }

    public class SelectItem<TValue> : BaseComponent
    {
        [CascadingParameter] public Select<TValue> Select { get; set; }
        [Parameter] public TValue Value { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "option");
            b.AddAttribute(4, "value", Values.Text(Value));
            b.AddAttribute(5, "selected", Select != null && EqualityComparer<TValue>.Default.Equals(Select.SelectedValue, Value));
            b.AddContent(6, ChildContent);
            b.CloseElement();
        }
    }

    /// <summary>One picked file: its name, type and content.</summary>
    public class FileEntry
    {
        private readonly IBrowserFile file;

        public FileEntry(IBrowserFile file) => this.file = file;

        public string Name => file.Name;
        public string Type => file.ContentType;

        public async Task WriteToStreamAsync(Stream stream)
        {
            await using var source = file.OpenReadStream(100 * 1024 * 1024);
            await source.CopyToAsync(stream);
        }
    }

    public class FileStartedEventArgs : EventArgs
    {
        public FileStartedEventArgs(FileEntry file) => File = file;
        public FileEntry File { get; }
    }

    public class FileChangedEventArgs : EventArgs
    {
        public FileChangedEventArgs(FileEntry[] files) => Files = files;
        public FileEntry[] Files { get; }
    }

    /// <summary>File picker built on Blazor's InputFile: Started per file, then Changed with all of them.</summary>
    public class FileEdit : BaseComponent
    {
        [Parameter] public string Filter { get; set; }
        [Parameter] public EventCallback<FileStartedEventArgs> Started { get; set; }
        [Parameter] public EventCallback<FileChangedEventArgs> Changed { get; set; }

        private async Task OnChange(InputFileChangeEventArgs e)
        {
            FileEntry[] files = e.GetMultipleFiles(int.MaxValue).Select(f => new FileEntry(f)).ToArray();
            foreach (FileEntry file in files)
                await Started.InvokeAsync(new FileStartedEventArgs(file));
            await Changed.InvokeAsync(new FileChangedEventArgs(files));
        }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "div", "custom-file");
            b.OpenComponent<InputFile>(4);
            b.AddAttribute(5, "accept", Filter);
            b.AddAttribute(6, "class", "form-control-file");
            b.AddAttribute(7, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnChange));
            b.CloseComponent();
            b.CloseElement();
        }
    }
}
