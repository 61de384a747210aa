// Stand-in for Blazorise (not served here): layout, menu bar, text and structure components as plain Bootstrap 4 HTML.
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Blazorise
{
    public class Layout : BaseComponent
    {
        [Parameter] public bool Sider { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "layout", Sider ? "layout-has-sider" : null);
    }

    public class LayoutSider : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "layout-sider");
    }

    public class LayoutSiderContent : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "layout-sider-content");
    }

    public class LayoutContent : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "layout-content");
    }

    public class Bar : BaseComponent
    {
        [Parameter] public Breakpoint Breakpoint { get; set; }
        [Parameter] public Breakpoint NavigationBreakpoint { get; set; }
        [Parameter] public ThemeContrast ThemeContrast { get; set; }
        [Parameter] public BarMode Mode { get; set; }
        /// <summary>
        /// This stub never reads Breakpoint, NavigationBreakpoint or CollapseMode, so the bar never
        /// collapses, while Blazorise's Bar collapses by them at the given screen width.
        /// </summary>
        [Parameter] public BarCollapseMode CollapseMode { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b) =>
            Simple(b, "nav", "navbar", ThemeContrast == ThemeContrast.Dark ? "navbar-dark" : "navbar-light", Mode == BarMode.VerticalInline ? "flex-column align-items-stretch" : null);
    }

    public class BarBrand : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "navbar-brand");
    }

    public class BarMenu : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "navbar-menu");
    }

    public class BarStart : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "navbar-nav flex-column");
    }

    public class BarItem : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "nav-item");
    }

    /// <summary>A link relative to the base address; Blazor's router handles the navigation.</summary>
    public class BarLink : BaseComponent
    {
        [Parameter] public string To { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "a", "nav-link");
            if (To != null) b.AddAttribute(4, "href", To);
            b.AddContent(5, ChildContent);
            b.CloseElement();
        }
    }

    public class BarIcon : BaseComponent
    {
        [Parameter] public object IconName { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "i", Icon.ClassOf(IconName), "mr-2");
            b.CloseElement();
        }
    }

    public class Image : BaseComponent
    {
        [Parameter] public string Source { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            // This stub always adds img-fluid, while Blazorise's Image adds it only when its Fluid
            // parameter is set.
            OpenRoot(b, "img", "img-fluid");
            b.AddAttribute(4, "src", Source);
            b.CloseElement();
        }
    }

    public class Heading : BaseComponent
    {
        [Parameter] public HeadingSize Size { get; set; } = HeadingSize.Is3;
        [Parameter] public TextAlignment Alignment { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "h" + (int)Size, Align(Alignment));

        internal static string Align(TextAlignment alignment) => alignment == TextAlignment.Default ? null : "text-" + alignment.ToString().ToLower();
    }

    public class Text : BaseComponent
    {
        [Parameter] public TextWeight Weight { get; set; }
        [Parameter] public TextAlignment Alignment { get; set; }
        [Parameter] public TextColor Color { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b) =>
            Simple(b, "p", Heading.Align(Alignment), Weight == TextWeight.Bold ? "font-weight-bold" : null, Color == TextColor.Default ? null : "text-" + Color.ToString().ToLower());
    }

    public class Row : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "row");
    }

    public class Column : BaseComponent
    {
        [Parameter] public ColumnSize ColumnSize { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", ColumnSize == ColumnSize.Default ? "col" : "col-" + (int)ColumnSize);
    }

    public class Divider : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "hr", "divider");
            b.CloseElement();
        }
    }

    public class Field : BaseComponent
    {
        [Parameter] public bool Horizontal { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "form-group", Horizontal ? "row" : null);
    }

    public class FieldLabel : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "label", "col-form-label");
    }

    public class FieldBody : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "col");
    }

    public class Accordion : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "accordion");
    }

    /// <summary>A card whose body is rendered only while Visible.</summary>
    public class Collapse : BaseComponent
    {
        [Parameter] public bool Visible { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "div", "card");
            b.OpenComponent<CascadingValue<Collapse>>(4);
            b.AddAttribute(5, "Value", this);
            b.AddAttribute(6, "IsFixed", false);
            b.AddAttribute(7, "ChildContent", ChildContent);
            b.CloseComponent();
            b.CloseElement();
        }
    }

    public class CollapseHeader : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "card-header");
    }

    public class CollapseBody : BaseComponent
    {
        [CascadingParameter] public Collapse Collapse { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            if (Collapse?.Visible != false)
                Simple(b, "div", "card-body");
        }
    }

    /// <summary>Tab strip: renders Items and the panel whose Name is SelectedTab.</summary>
    public class Tabs : BaseComponent
    {
        [Parameter] public string SelectedTab { get; set; }
        [Parameter] public EventCallback<string> SelectedTabChanged { get; set; }
        [Parameter] public bool FullWidth { get; set; }
        [Parameter] public bool Justified { get; set; }
        [Parameter] public RenderFragment Items { get; set; }
        [Parameter] public RenderFragment Content { get; set; }

        internal async System.Threading.Tasks.Task Select(string name)
        {
            SelectedTab = name;
            await SelectedTabChanged.InvokeAsync(name);
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "div", "tabs");
            b.OpenComponent<CascadingValue<Tabs>>(4);
            b.AddAttribute(5, "Value", this);
            b.AddAttribute(6, "IsFixed", false);
            b.AddAttribute(7, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenElement(8, "ul");
                c.AddAttribute(9, "class", "nav nav-tabs" + (Justified ? " nav-justified" : "") + (FullWidth ? " nav-fill" : ""));
                c.AddContent(10, Items);
                c.CloseElement();
                c.OpenElement(11, "div");
                c.AddAttribute(12, "class", "tab-content");
                c.AddContent(13, Content);
                c.CloseElement();
            }));
            b.CloseComponent();
            b.CloseElement();
        }
    }

    public class Tab : BaseComponent
    {
        [CascadingParameter] public Tabs Tabs { get; set; }
        [Parameter] public string Name { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "li", "nav-item");
            b.OpenElement(4, "a");
            b.AddAttribute(5, "class", "nav-link" + (Tabs?.SelectedTab == Name ? " active" : ""));
            b.AddAttribute(6, "href", "javascript:void(0)");
            b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tabs?.Select(Name)));
            b.AddContent(8, ChildContent);
            b.CloseElement();
            b.CloseElement();
        }
    }

    public class TabPanel : BaseComponent
    {
        [CascadingParameter] public Tabs Tabs { get; set; }
        [Parameter] public string Name { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            if (Tabs?.SelectedTab == Name)
                Simple(b, "div", "tab-pane active");
        }
    }

    public class Tooltip : BaseComponent
    {
        [Parameter] public string Text { get; set; }
        /// <summary>
        /// This stub never reads Placement and shows the text only through the browser's native
        /// title tip, while Blazorise's Tooltip draws its own positioned tooltip.
        /// </summary>
        [Parameter] public Placement Placement { get; set; }
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "span", "b-tooltip");
            b.AddAttribute(4, "title", Text);
            b.AddContent(5, ChildContent);
            b.CloseElement();
        }
    }

    public class Icon : BaseComponent
    {
        [Parameter] public object Name { get; set; }

        internal static string ClassOf(object name) => name switch
        {
            IconName.Add => "fas fa-plus",
            IconName.BorderOuter => "fas fa-border-all",
            IconName.SortUp => "fas fa-sort-up",
            IconName.SortDown => "fas fa-sort-down",
            string s when s.StartsWith("fa-") => "fas " + s,
            _ => name?.ToString(),
        };

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            OpenRoot(b, "i", ClassOf(Name));
            b.CloseElement();
        }
    }
}
