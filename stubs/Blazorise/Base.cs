// Stand-in for Blazorise (not served here): the base component, the value types and the setup calls that src uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Blazorise
{
    /// <summary>Common parameters; unmatched attributes go on the root element.</summary>
    public abstract class BaseComponent : ComponentBase
    {
        [Parameter] public string Class { get; set; }
        [Parameter] public string Style { get; set; }
        [Parameter] public IFluentSpacing Margin { get; set; }
        [Parameter] public IFluentSpacing Padding { get; set; }
        [Parameter] public Float Float { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> Attributes { get; set; }

        protected string Classes(params string[] own) =>
            string.Join(" ", own.Append(Margin?.ToString()).Append(Padding?.ToString())
                .Append(Float == Float.Default ? null : "float-" + Float.ToString().ToLower()).Append(Class)
                .Where(c => !string.IsNullOrEmpty(c)));

        /// <summary>Opens the root element with classes, style and the unmatched attributes.</summary>
        protected void OpenRoot(RenderTreeBuilder b, string tag, params string[] own)
        {
            b.OpenElement(0, tag);
            b.AddMultipleAttributes(1, Attributes);
            b.AddAttribute(2, "class", Classes(own));
            if (!string.IsNullOrEmpty(Style)) b.AddAttribute(3, "style", Style);
        }

        protected void Simple(RenderTreeBuilder b, string tag, params string[] own)
        {
            OpenRoot(b, tag, own);
            b.AddContent(4, ChildContent);
            b.CloseElement();
        }
    }

    public interface IFluentSpacing
    {
        IFluentSpacing Is0 { get; }
        IFluentSpacing Is1 { get; }
        IFluentSpacing Is2 { get; }
        IFluentSpacing Is3 { get; }
        IFluentSpacing Is4 { get; }
        IFluentSpacing FromTop { get; }
        IFluentSpacing FromBottom { get; }
        IFluentSpacing FromLeft { get; }
        IFluentSpacing FromRight { get; }
    }

    /// <summary>Immutable chain of Bootstrap spacing rules, e.g. Margin.Is2.FromRight gives "mr-2".</summary>
    public class FluentSpacing : IFluentSpacing
    {
        private readonly string prefix;
        private readonly List<(string Side, int Size)> rules;

        public FluentSpacing(string prefix, List<(string, int)> rules = null)
        {
            this.prefix = prefix;
            this.rules = rules ?? new List<(string, int)>();
        }

        private IFluentSpacing Is(int size) => new FluentSpacing(prefix, rules.Append(("", size)).ToList());

        private IFluentSpacing From(string side) =>
            new FluentSpacing(prefix, rules.Take(rules.Count - 1).Append((side, rules.Last().Size)).ToList());

        public IFluentSpacing Is0 => Is(0);
        public IFluentSpacing Is1 => Is(1);
        public IFluentSpacing Is2 => Is(2);
        public IFluentSpacing Is3 => Is(3);
        public IFluentSpacing Is4 => Is(4);
        public IFluentSpacing FromTop => From("t");
        public IFluentSpacing FromBottom => From("b");
        public IFluentSpacing FromLeft => From("l");
        public IFluentSpacing FromRight => From("r");

        public override string ToString() => string.Join(" ", rules.Select(r => $"{prefix}{r.Side}-{r.Size}"));
    }

    public static class Margin
    {
        private static readonly IFluentSpacing root = new FluentSpacing("m");
        public static IFluentSpacing Is0 => root.Is0;
        public static IFluentSpacing Is1 => root.Is1;
        public static IFluentSpacing Is2 => root.Is2;
        public static IFluentSpacing Is3 => root.Is3;
        public static IFluentSpacing Is4 => root.Is4;
    }

    public static class Padding
    {
        private static readonly IFluentSpacing root = new FluentSpacing("p");
        public static IFluentSpacing Is1 => root.Is1;
        public static IFluentSpacing Is2 => root.Is2;
        public static IFluentSpacing Is3 => root.Is3;
        public static IFluentSpacing Is4 => root.Is4;
    }

    public enum Color { Default, Primary, Secondary, Success, Danger, Warning }
    public enum TextColor { Default, Danger, Success }
    public enum TextWeight { Default, Bold }
    public enum TextAlignment { Default, Center, Right }
    public enum HeadingSize { Is2 = 2, Is3 = 3, Is4 = 4 }
    public enum Float { Default, Left, Right }
    public enum ColumnSize { Default, Is4 = 4, Is6 = 6, Is8 = 8 }
    public enum Placement { Default, Left }
    public enum ModalSize { Default, ExtraLarge }
    public enum Breakpoint { Default, Desktop, Tablet }
    public enum ThemeContrast { Default, Dark }
    public enum BarMode { Default, VerticalInline }
    public enum BarCollapseMode { Default, Small }
    public enum TextRole { Text, Password }
    /// <summary>Icons by name; 12 and 15 are the ascending and descending sort arrows.</summary>
    public enum IconName { Add = 0, BorderOuter = 1, SortUp = 12, SortDown = 15 }

    public class Theme
    {
        public bool IsRounded { get; set; } = true;
    }

    public class BlazoriseOptions
    {
        /// <summary>
        /// This option defaults to false here, so a TextEdit reports its text only on change unless
        /// setup turns it on, while Blazorise's own ChangeTextOnKeyPress defaults to true.
        /// </summary>
        public bool ChangeTextOnKeyPress { get; set; }
    }

    public static class BlazoriseSetup
    {
        /// <summary>
        /// This stub registers only the configured options as a singleton, while Blazorise's
        /// AddBlazorise also registers the services its components depend on.
        /// </summary>
        public static IServiceCollection AddBlazorise(this IServiceCollection services, Action<BlazoriseOptions> configure)
        {
            var options = new BlazoriseOptions();
            configure?.Invoke(options);
            return services.AddSingleton(options);
        }
    }

    public class ThemeProvider : BaseComponent
    {
        [Parameter] public Theme Theme { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b) =>
            Simple(b, "div", Theme?.IsRounded == false ? "theme-flat" : "theme-rounded");
    }
}

namespace Blazorise.Bootstrap
{
    public static class BootstrapSetup
    {
        /// <summary>
        /// This stub registers nothing and hands back the same collection, while Blazorise's
        /// AddBootstrapProviders registers the Bootstrap class and style providers.
        /// </summary>
        public static IServiceCollection AddBootstrapProviders(this IServiceCollection services) => services;
        public static IServiceProvider UseBootstrapProviders(this IServiceProvider provider) => provider;
    }
}

namespace Blazorise.Icons.FontAwesome
{
    public static class FontAwesomeSetup
    {
        /// <summary>
        /// This stub registers nothing and returns the collection unchanged, while Blazorise's
        /// AddFontAwesomeIcons registers the Font Awesome icon provider.
        /// </summary>
        public static IServiceCollection AddFontAwesomeIcons(this IServiceCollection services) => services;
        public static IServiceProvider UseFontAwesomeIcons(this IServiceProvider provider) => provider;
    }
}
