/*
 * Shows a floor-plan image inside a wrapper that can be panned and zoomed, and draws either group
 * markers or node markers over it, filtered by checkboxes in two slide-out side panels. The view
 * state is the measured wrapper size, the image's own pixel size, its displayed size and the image
 * centre inside the wrapper. Every pan, zoom, pinch, fit and resize handler rewrites these values,
 * and CenterPointCorrection keeps the image covering the wrapper or inside it. Four dialogs list
 * nodes or groups from ControlPanel and pass the ticked ones to its add or remove calls.
 * ShouldRender filters the render requests that mouse movement causes.
 */
namespace Rentador.Components
{
    using Rentador.Core;
    using Blazorise;
    using Blazorise.Bootstrap;
    using Blazorise.DataGrid;
    using Blazorise.Icons.FontAwesome;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.JSInterop;
    using Newtonsoft.Json;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

  /// <summary>
  /// Lifecycle order matters here. OnInitialized fixes the plan file and event subscriptions while
  /// the canvas still has its default 100 by 100 size. OnParametersSet moves the subscriptions when
  /// the parent passes another floorplan. Only OnAfterRenderAsync, on the first render, measures
  /// the real wrapper through script and fits the image. Dispose undoes the script resize
  /// registration and every event subscription made here.
  /// </summary>
  public class FloorplanComponent : ComponentBase, IDisposable
  {
    /// <summary>
    /// Raises OnResize after the script side calls back through the DotNetObjectReference created
    /// in OnInitialized; Browser_OnResize then measures the wrapper again.
    /// </summary>
    [Inject]
    private BrowserResizeService browserResizeService { get; set; }
    /// <summary>
    /// Its WebRootPath anchors both the folder searched for plan files and the path GetSize opens,
    /// so the image URL and the file that is read refer to the same file under the web root.
    /// </summary>
    [Inject]
    private IHostingEnvironment environment { get; set; }
    /// <summary>
    /// Supplies the gateways, nodes and groups offered in the add dialogs and performs every
    /// addition to and removal from the floorplan; this component never edits FloorplanObject's
    /// lists itself.
    /// </summary>
    [Inject]
    private ControlPanel controlPanel { get; set; }
    [Inject]
    private NavigationManager navigatioin { get; set; }
    /// <summary>
    /// Runs the page scripts getCanvasSize, getCanvasLocation, RegisterHelper, StopTouch and
    /// RemoveResizeEvent.
    /// </summary>
    [Inject]
    private IJSRuntime jsRuntime { get; set; }

    /// <summary>
    /// The plan being shown. When it is null, only the wrapper with the no-image picture and the
    /// dialogs render, with no side panels, markers or zoom buttons. While this component is
    /// subscribed, its NodesChanged and GroupsChanged events trigger re-renders.
    /// </summary>
    [Parameter]
    public Floorplan FloorplanObject { get; set; }
    /// <summary>
    /// Passed unchanged to every marker component.
    /// </summary>
    [Parameter]
    public bool EditMode { get; set; }
    /// <summary>
    /// Selects which overlay is drawn. True draws group markers and shows the group filter panel;
    /// false draws node markers and shows the node filter panel. The add and remove buttons in the
    /// action panel switch between groups and nodes the same way.
    /// </summary>
    [Parameter]
    public bool ShowGroups { get; set; }

    /// <summary>
    /// Passed only to node markers; group markers don't receive it.
    /// </summary>
    [Parameter]
    public bool ShowLabel { get; set; }

    /// <summary>
    /// Invoked after AddNode or AddGroup has handed the selected items to ControlPanel, including
    /// when nothing was selected. The remove paths don't call it.
    /// </summary>
    [Parameter]
    public Action  ItemAdded { get; set; }

    private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Browser URL of the image, relative to the site root. It is the plan's file under data/plans
    /// when that file exists on disk, otherwise planFileNoImage. GetSize reads the same relative
    /// path under WebRootPath.
    /// </summary>
    private string planFile;

    /// <summary>
    /// Pixel size of the canvasWrapper element as reported by the getCanvasSize script. It keeps
    /// the 100 by 100 default until the first render measures it, and is briefly zero during a
    /// browser resize.
    /// </summary>
    private Size canvasSize = new Size(100, 100);
    /// <summary>
    /// Last pointer position. Mouse and one-finger panning store screen coordinates here and
    /// compare the next event against them. Wheel and pinch zoom store the zoom focus here in
    /// wrapper-relative coordinates instead.
    /// </summary>
    private PointF mousePoint;
    /// <summary>
    /// True while the primary mouse button or any touch is down. Panning acts only while it is set,
    /// and no markers are rendered while it is set.
    /// </summary>
    private bool isMouseDown = false;

    /// <summary>
    /// Displayed size of the image in pixels. Divided by planOriginalSize it gives the scale used
    /// for markers, so zooming changes this value rather than a separate scale factor.
    /// </summary>
    private SizeF planSize = new SizeF(100,100);
    /// <summary>
    /// The image's own pixel size from GetSize, or zero by zero when the image can't be decoded.
    /// </summary>
    private SizeF planOriginalSize = new SizeF(100, 100);
    /// <summary>
    /// Where the image centre sits inside the wrapper, in wrapper pixels. The image's left and top
    /// edges are this point minus half of planSize, and marker components receive it to place
    /// themselves.
    /// </summary>
    private PointF centerPoint = new PointF(50, 50);

    /// <summary>
    /// Location given to newly added nodes and groups, in image pixels measured from the image
    /// centre, the same unit GetActualLocation scales back. It is recomputed so the point appears
    /// at 90 percent of the wrapper's width and 10 percent of its height, near the top right
    /// corner.
    /// </summary>
    private PointF addObjectPoint = new PointF(50, 50);

    /// <summary>
    /// Path relative to the web root, used whenever there is no floorplan or its file is missing;
    /// GetSize opens it as well.
    /// </summary>
    private string planFileNoImage = "data/noimage.png";

    /// <summary>
    /// Handed to the RegisterHelper script so script code can call into browserResizeService.
    /// Dispose passes it to RemoveResizeEvent before disposing it.
    /// </summary>
    private DotNetObjectReference<BrowserResizeService> resizeReference;

    /// <summary>
    /// The floorplan whose NodesChanged and GroupsChanged handlers point at this component.
    /// </summary>
    private Floorplan subscribedFloorplan;

    /// <summary>
    /// Finger distance from the previous pinch event, used as the baseline for the next ratio;
    /// reset to zero when a touch ends.
    /// </summary>
    private double touchScale;
    /// <summary>
    /// Current distance in whole pixels between the first two touch points.
    /// </summary>
    private double touchDistance;

    /// <summary>
    /// Set by every mouse move over the wrapper and consumed by ShouldRender, which then skips one
    /// render request.
    /// </summary>
    private bool PreventRender;
    /// <summary>
    /// Set by OnParametersSet so that a parameter change still renders when PreventRender would
    /// otherwise drop the request.
    /// </summary>
    private bool parametersHasSet;

    /// <summary>
    /// Physical folder under the web root where plan images are looked up with File.Exists.
    /// </summary>
    private string folderWebPlans;

    /// <summary>
    /// Filled by the reference-capture callbacks during rendering, so the Show methods that use
    /// these dialogs work only after the first render.
    /// </summary>
    private Modal modalAddNode;
    private Modal modalAddGroup;
    private Modal modalRemoveNode;
    private Modal modalRemoveGroup;

    private bool nameToSave;
    private bool descriptionToSave;

    private string name;
    private string description;
    private int value;
    /// <summary>
    /// Right offset in pixels of the node or group action panel: -250 hides it past the right edge
    /// and 0 shows it. The panel's toggle button is drawn at this value plus 250.
    /// </summary>
    private int rightPanel = -250;
    /// <summary>
    /// Same scheme as rightPanel, for the filter panel.
    /// </summary>
    private int rightFilter = -250;

    /// <summary>
    /// Set by the touch handlers of the panel toggles and zoom buttons. While it is set, mouse
    /// hover no longer opens or closes the panels. The next mouse click on a zoom button is ignored
    /// and clears it, so a tap that the browser also reports as a click acts only once.
    /// </summary>
    private bool touch = false;

    /// <summary>
    /// Node filter flags, one per node type or connected device, all on by default; BuildRenderTree
    /// checks them before drawing each node.
    /// </summary>
    private bool showMicroDali = true;
    private bool showPSLight = true;
    private bool showPSPlug = true;
    private bool showPSUnknown = true;
    private bool showLux = true;
    /// <summary>
    /// When set, only nodes whose Connected is false are drawn, in addition to the type filters.
    /// </summary>
    private bool showUnconnected = false;
    /// <summary>
    /// Group filter flags: DALI groups, other groups, and whether groups controlled by luxmeters
    /// (Auto equal to 1) may show at all.
    /// </summary>
    private bool showGroupAuto = true;
    private bool showGroupDali = true;
    private bool showGroupPS = true;

    /// <summary>
    /// Rows of whichever node dialog was opened last. The add and remove dialogs share this list,
    /// and each Show method clears and refills it, so both grids bind to the same data.
    /// </summary>
    List<NodeLocationSelect> allNodes;
    /// <summary>
    /// Rows the grid currently reports as passing its filter, filled only through
    /// FilteredDataChanged. The header checkbox of the check column selects or clears exactly these
    /// rows.
    /// </summary>
    List<NodeLocationSelect> filteredAddNodes;
    List<NodeLocationSelect> filteredRemoveNodes;

    /// <summary>
    /// Group counterpart of allNodes, shared by the add group and remove group dialogs.
    /// </summary>
    List<GroupLocationSelect> allGroups;
    List<GroupLocationSelect> filteredAddGroups;
    List<GroupLocationSelect> filteredRemoveGroups;


    /// <summary>
    /// Builds the markup in a fixed order: the two side panels in their group or node variant, the
    /// canvasWrapper element that carries every pointer handler, the positioned image, the markers
    /// and zoom controls, then four dialogs. Sequence numbers must stay unique and stable for each
    /// position. The group and node branches use separate ranges, so the diff treats them as
    /// different content.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
#pragma warning disable 1998
      // Side panels appear only when a floorplan is set, because the dialogs they open read
      // FloorplanObject's lists.
      if (FloorplanObject != null)
      {
        // Group variant: the action panel opens the group dialogs, and the filter panel holds the
        // three group flags.
        if (ShowGroups)
        {
          __builder.OpenElement(0, "div");
          __builder.AddAttribute(1, "class", "floorplan-right-panel-toggle");
          // The toggle sits 250 px further left than the panel's right offset, so it stays at the
          // panel's left edge whether the panel is shown or hidden.
          __builder.AddAttribute(2, "style", "right:" + (rightPanel + 250) + "px;top:62px;z-index:900;");

          // Mouse down only opens the panel, and only while touch is clear; touch start toggles
          // the panel instead and sets touch.
          __builder.AddAttribute(3, "onmousedown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowPanel));
          __builder.AddAttribute(4, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, TogglePanel));
          __builder.AddMarkupContent(5, "<i class=\"fas fa-lightbulb\"></i>");
          __builder.CloseElement();
          __builder.AddMarkupContent(6, "\r\n  ");
          __builder.OpenElement(7, "div");
          __builder.AddAttribute(8, "class", "floorplan-right-panel");
          __builder.AddAttribute(9, "style", "right: " + rightPanel + "px;top:62px;z-index:900;");

          // Moving the mouse out of the panel hides it, again only while touch is clear.
          __builder.AddAttribute(10, "onmouseleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HidePanel));
          __builder.OpenElement(11, "div");
          __builder.AddAttribute(12, "class", "floorplan-right-panel-btn");
          __builder.AddAttribute(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ModalAddGroupShow));
          __builder.AddMarkupContent(14, "Přidat skupinu");
          __builder.CloseElement();
          __builder.AddMarkupContent(15, "\r\n   ");
          __builder.OpenElement(16, "div");
          __builder.AddAttribute(17, "class", "floorplan-right-panel-btn");
          __builder.AddAttribute(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ModalRemoveGroupShow));
          __builder.AddContent(19, "Odebrat skupinu");
          __builder.CloseElement();
          __builder.CloseElement();
          __builder.AddMarkupContent(20, "\r\n  ");
          __builder.OpenElement(21, "div");
          __builder.AddAttribute(22, "class", "floorplan-right-panel-toggle");
          // The filter panel and its toggle sit 62 px lower than the action panel and one z-index
          // step beneath it.
          __builder.AddAttribute(23, "style", "right:" + (rightFilter + 250) + "px;top:124px;z-index:800;");

          __builder.AddAttribute(24, "onmousedown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowFilter));
          __builder.AddAttribute(25, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, ToggleFilter));
          __builder.AddMarkupContent(26, "<i class=\"fas fa-filter\"></i>");
          __builder.CloseElement();
          __builder.AddMarkupContent(27, "\r\n  ");
          __builder.OpenElement(28, "div");
          __builder.AddAttribute(29, "class", "floorplan-right-panel");
          __builder.AddAttribute(30, "style", "right: " + rightFilter + "px;top:124px;z-index:800;");

          __builder.AddAttribute(31, "onmouseleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HideFilter));
          __builder.OpenElement(32, "div");
          __builder.AddAttribute(33, "class", "floorplan-right-panel-btn");
          // Turns on all three group flags; the render that follows the click shows every group
          // again.
          __builder.AddAttribute(34, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAllGroups));
          __builder.AddMarkupContent(35, "Zobrazit vše");
          __builder.CloseElement();
          __builder.AddMarkupContent(36, "\r\n   ");
          __builder.OpenElement(37, "div");
          __builder.AddAttribute(38, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(39);
          __builder.AddAttribute(40, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          // Both this raw onchange handler and the CheckedChanged binding below write
          // showGroupAuto, and this one also requests a render. The same pair is repeated for
          // every filter checkbox.
          __builder.AddAttribute(41, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showGroupAuto = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(42, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showGroupAuto));
          __builder.AddAttribute(43, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showGroupAuto = __value, showGroupAuto))));
          __builder.AddAttribute(44, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showGroupAuto));
          __builder.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(46, "Řízená luxmetry");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.AddMarkupContent(47, "\r\n   ");
          __builder.OpenElement(48, "div");
          __builder.AddAttribute(49, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(50);
          __builder.AddAttribute(51, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          __builder.AddAttribute(52, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showGroupDali = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(53, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showGroupDali));
          __builder.AddAttribute(54, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showGroupDali = __value, showGroupDali))));
          __builder.AddAttribute(55, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showGroupDali));
          __builder.AddAttribute(56, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(57, "Má DaliBridge");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.AddMarkupContent(58, "\r\n   ");
          __builder.OpenElement(59, "div");
          __builder.AddAttribute(60, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(61);
          __builder.AddAttribute(62, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          __builder.AddAttribute(63, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showGroupPS = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(64, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showGroupPS));
          __builder.AddAttribute(65, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showGroupPS = __value, showGroupPS))));
          __builder.AddAttribute(66, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showGroupPS));
          __builder.AddAttribute(67, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(68, "Má pouze PowerSwitch");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.CloseElement();
        }
        else
        {
          // Node variant: the same layout, with the node dialogs and the six node flags.
          __builder.OpenElement(69, "div");
          __builder.AddAttribute(70, "class", "floorplan-right-panel-toggle");
          __builder.AddAttribute(71, "style", "right:" + (rightPanel + 250) + "px;top:62px;z-index:900;");

          __builder.AddAttribute(72, "onmousedown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowPanel));
          __builder.AddAttribute(73, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, TogglePanel));
          __builder.AddMarkupContent(74, "<i class=\"fas fa-lightbulb\"></i>");
          __builder.CloseElement();
          __builder.AddMarkupContent(75, "\r\n  ");
          __builder.OpenElement(76, "div");
          __builder.AddAttribute(77, "class", "floorplan-right-panel");
          __builder.AddAttribute(78, "style", "right: " + rightPanel + "px;top:62px;z-index:900;");

          __builder.AddAttribute(79, "onmouseleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HidePanel));
          __builder.OpenElement(80, "div");
          __builder.AddAttribute(81, "class", "floorplan-right-panel-btn");
          __builder.AddAttribute(82, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ModalAddNodeShow));
          __builder.AddMarkupContent(83, "Přidat prvek");
          __builder.CloseElement();
          __builder.AddMarkupContent(84, "\r\n   ");
          __builder.OpenElement(85, "div");
          __builder.AddAttribute(86, "class", "floorplan-right-panel-btn");
          __builder.AddAttribute(87, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ModalRemoveNodeShow));
          __builder.AddContent(88, "Odebrat prvek");
          __builder.CloseElement();
          __builder.CloseElement();
          __builder.AddMarkupContent(89, "\r\n  ");
          __builder.OpenElement(90, "div");
          __builder.AddAttribute(91, "class", "floorplan-right-panel-toggle");
          __builder.AddAttribute(92, "style", "right:" + (rightFilter + 250) + "px;top:124px;z-index:800;");

          __builder.AddAttribute(93, "onmousedown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowFilter));
          __builder.AddAttribute(94, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, ToggleFilter));
          __builder.AddMarkupContent(95, "<i class=\"fas fa-filter\"></i>");
          __builder.CloseElement();
          __builder.AddMarkupContent(96, "\r\n  ");
          __builder.OpenElement(97, "div");
          __builder.AddAttribute(98, "class", "floorplan-right-panel");
          __builder.AddAttribute(99, "style", "right: " + rightFilter + "px;top:124px;z-index:800;");

          __builder.AddAttribute(100, "onmouseleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HideFilter));
          __builder.OpenElement(101, "div");
          __builder.AddAttribute(102, "class", "floorplan-right-panel-btn");
          // Clears showUnconnected and turns every node type flag on.
          __builder.AddAttribute(103, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAllNodes));
          __builder.AddMarkupContent(104, "Zobrazit vše");
          __builder.CloseElement();
          __builder.AddMarkupContent(105, "\r\n   ");
          __builder.OpenElement(106, "div");
          __builder.AddAttribute(107, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(108);
          __builder.AddAttribute(109, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          __builder.AddAttribute(110, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showUnconnected = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(111, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showUnconnected));
          __builder.AddAttribute(112, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showUnconnected = __value, showUnconnected))));
          __builder.AddAttribute(113, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showUnconnected));
          __builder.AddAttribute(114, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(115, " Pouze nepřipojené");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.AddMarkupContent(116, "\r\n   ");
          __builder.OpenElement(117, "div");
          __builder.AddAttribute(118, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(119);
          __builder.AddAttribute(120, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          __builder.AddAttribute(121, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showMicroDali = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(122, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showMicroDali));
          __builder.AddAttribute(123, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showMicroDali = __value, showMicroDali))));
          __builder.AddAttribute(124, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showMicroDali));
          __builder.AddAttribute(125, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(126, "DaliBridge");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.AddMarkupContent(127, "\r\n   ");
          __builder.OpenElement(128, "div");
          __builder.AddAttribute(129, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(130);
          __builder.AddAttribute(131, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          __builder.AddAttribute(132, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showPSLight = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(133, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showPSLight));
          __builder.AddAttribute(134, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showPSLight = __value, showPSLight))));
          __builder.AddAttribute(135, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showPSLight));
          __builder.AddAttribute(136, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(137, "PowerSwitch - světlo");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.AddMarkupContent(138, "\r\n   ");
          __builder.OpenElement(139, "div");
          __builder.AddAttribute(140, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(141);
          __builder.AddAttribute(142, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          __builder.AddAttribute(143, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showPSPlug = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(144, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showPSPlug));
          __builder.AddAttribute(145, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showPSPlug = __value, showPSPlug))));
          __builder.AddAttribute(146, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showPSPlug));
          __builder.AddAttribute(147, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(148, "PowerSwitch - zásuvka");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.AddMarkupContent(149, "\r\n   ");
          __builder.OpenElement(150, "div");
          __builder.AddAttribute(151, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(152);
          __builder.AddAttribute(153, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          __builder.AddAttribute(154, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showPSUnknown = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(155, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showPSUnknown));
          __builder.AddAttribute(156, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showPSUnknown = __value, showPSUnknown))));
          __builder.AddAttribute(157, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showPSUnknown));
          __builder.AddAttribute(158, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(159, "PowerSwitch - neurčené");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.AddMarkupContent(160, "\r\n   ");
          __builder.OpenElement(161, "div");
          __builder.AddAttribute(162, "class", "right-panel-check");
          __builder.OpenComponent<Blazorise.Check<System.Boolean>>(163);
          __builder.AddAttribute(164, "Margin", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.IFluentSpacing>(Blazorise.Margin.Is2));
          __builder.AddAttribute(165, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (value) => { showLux = (bool)value.Value; StateHasChanged();}));
          __builder.AddAttribute(166, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(showLux));
          __builder.AddAttribute(167, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => showLux = __value, showLux))));
          __builder.AddAttribute(168, "CheckedExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Boolean>>>(() => showLux));
          __builder.AddAttribute(169, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(170, "Luxmetr");
          }
          ));
          __builder.CloseComponent();
          __builder.CloseElement();
          __builder.CloseElement();
        }
      }

      // The wrapper receives all pointer input. The image inside ignores pointer events, so drags
      // and wheel turns anywhere over the plan land here.
      __builder.OpenElement(171, "div");
      // The height follows the measured canvas height, so it is 100 px before the first
      // measurement and 0 px during the first step of Browser_OnResize.
      __builder.AddAttribute(172, "style", "height: " + canvasSize.Height + "px; cursor:move; position:relative; margin-top:0px;");
      __builder.AddAttribute(173, "id", "canvasWrapper");
      // Wheel zoom, mouse drag, and touch pan or pinch are all handled at the wrapper level by the
      // BECanvas_ methods.
      __builder.AddAttribute(174, "onwheel", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.WheelEventArgs>(this, this.BECanvas_OnMouseWheel));
      __builder.AddAttribute(175, "onmousedown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.BECanvas_OnMouseDown));

      __builder.AddAttribute(176, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, BECanvas_OnTouchStart));

      __builder.AddAttribute(177, "onmouseup", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.BECanvas_OnMouseUp));

      __builder.AddAttribute(178, "ontouchend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, this.BECanvas_OnTouchEnd));

      __builder.AddAttribute(179, "onmousemove", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.BECanvas_OnMouseMove));

      __builder.AddAttribute(180, "ontouchmove", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, this.BECanvas_OnTouchMove));
      __builder.OpenElement(181, "img");

      // planFile is a URL relative to the web root; it points at the no-image picture when there
      // is no plan or the plan's file is missing.
      __builder.AddAttribute(182, "src", planFile);

      // Size and position are written with the invariant culture so fractional values use a dot; a
      // culture with a comma decimal separator would otherwise produce invalid CSS. Example:
      // planSize 800 by 400 centred at (400, 300) gives left 0 px and top 100 px.
      __builder.AddAttribute(183, "style", "position:absolute;\r\n" +
                             "                             width:" + (planSize.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "px;\r\n" +
                             "                             height:" + (planSize.Height.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "px;\r\n" +
                             "                             left: " + ((centerPoint.X - planSize.Width / 2).ToString(System.Globalization.CultureInfo.InvariantCulture)) + "px;\r\n" +
                             "                             top: " + ((centerPoint.Y - planSize.Height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture)) + "px;\r\n" +
                             "                             user-select:none;\r\n" +
                             "                             touch-action:none;\r\n" +
                             "                             pointer-events:none;\r\n" +
                             "                             ");
      // OnInitialized passes this id to the StopTouch script.
      __builder.AddAttribute(184, "id", "floorplan-img");
      __builder.CloseElement();

      // Markers and zoom controls render only when a floorplan is set.
      if (FloorplanObject != null)
      {
        // While a button or touch is held, no markers are rendered, so during a pan or pinch only
        // the image moves. The markers return on the render that follows release.
        if (!isMouseDown)
       {
        if (ShowGroups)
        {
           // Worked example of the rule below: a group without DALI whose Auto is 1 shows only
           // when showGroupPS and showGroupAuto are both set.
           foreach (var group in FloorplanObject.Groups)
           {
           // A group with a DALI device shows when showGroupDali is set. Any other group shows
           // when showGroupPS is set. A group controlled by luxmeters also needs showGroupAuto.
           if (((group.Group.ContainsDali && showGroupDali) || (!group.Group.ContainsDali && showGroupPS)) && (group.Group.Auto != 1 || showGroupAuto))

         {
             // Each marker receives the shared centre point and the current scale and positions
             // itself from them; nothing here computes marker coordinates.
             __builder.OpenComponent<Rentador.Components.GroupLocationComponent>(185);
             __builder.AddAttribute(186, "GroupLocationObject", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Rentador.Core.GroupLocation>(group));
             __builder.AddAttribute(187, "CenterPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Drawing.PointF>(centerPoint));
             __builder.AddAttribute(188, "Scale", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Single>(GetActualScale()));
             __builder.AddAttribute(189, "EditMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(EditMode));
             __builder.CloseComponent();
           }
          }
        }
        else
       {           
          // A node renders only if the flag for its type is set, and for power switches the flag
          // for its connected device. A node of any other type or device value is never drawn.
          foreach (var node in FloorplanObject.Nodes)
          {
           if ((node.Node.Type == NodeType.Microrisc_DaliBridge && showMicroDali) ||
               (node.Node.Type == NodeType.Ralrorex_Luxmeter && showLux) ||
             (node.Node.Type == NodeType.Ralrorex_PowerSwitch && node.Node.ConnectedDevice == Device.LIGHT && showPSLight) ||
              (node.Node.Type == NodeType.Ralrorex_PowerSwitch && node.Node.ConnectedDevice == Device.PLUG && showPSPlug) ||
              (node.Node.Type == NodeType.Ralrorex_PowerSwitch && node.Node.ConnectedDevice == Device.UNKNOWN && showPSUnknown) )
           {
           // With showUnconnected off, every node that passed the type filter shows; with it on,
           // only nodes whose Connected is false show. Example: a connected luxmeter is hidden
           // once showUnconnected is ticked, even with showLux set.
           if (!showUnconnected || (showUnconnected && !node.Node.Connected))
           {
             __builder.OpenComponent<Rentador.Components.NodeLocationComponent>(190);
             __builder.AddAttribute(191, "NodeLocationObject", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Rentador.Core.NodeLocation>(node));
             __builder.AddAttribute(192, "CenterPoint", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Drawing.PointF>(centerPoint));
             __builder.AddAttribute(193, "Scale", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Single>(GetActualScale()));
             __builder.AddAttribute(194, "EditMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(EditMode));
             __builder.AddAttribute(195, "ShowLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(ShowLabel));
             __builder.CloseComponent();
            }
           }
          }
        }
       }

        // Zoom in, zoom out and fit buttons. A click passes false and touch start passes true, so
        // ZoomIn and ZoomOut can drop the click a browser reports after a tap.
        __builder.OpenElement(196, "div");
        __builder.AddAttribute(197, "class", "add-node-icon");
        __builder.AddAttribute(198, "style", "bottom:160px;");
        __builder.AddAttribute(199, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ZoomIn(false)));
        __builder.AddAttribute(200, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, () => ZoomIn(true)));
        __builder.OpenComponent<Blazorise.Tooltip>(201);
        __builder.AddAttribute(202, "Text", "Přiblížit");
        __builder.AddAttribute(203, "Placement", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Placement>(Blazorise.Placement.Left));
        __builder.AddAttribute(204, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
          __builder2.OpenComponent<Blazorise.Icon>(205);
          __builder2.AddAttribute(206, "Name", (IconName.Add));
          __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(207, "\r\n  ");
        __builder.OpenElement(208, "div");
        __builder.AddAttribute(209, "class", "add-node-icon");
        __builder.AddAttribute(210, "style", "bottom:100px;");
        __builder.AddAttribute(211, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ZoomOut(false)));
        __builder.AddAttribute(212, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, () => ZoomOut(true)));
        __builder.OpenComponent<Blazorise.Tooltip>(213);
        __builder.AddAttribute(214, "Text", "Oddálit");
        __builder.AddAttribute(215, "Placement", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Placement>(Blazorise.Placement.Left));
        __builder.AddAttribute(216, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
          __builder2.OpenComponent<Blazorise.Icon>(217);
          __builder2.AddAttribute(218, "Name", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("fas fa-minus"));
          __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(219, "\r\n  ");
        __builder.OpenElement(220, "div");
        __builder.AddAttribute(221, "class", "fit-to-page-icon");
        // Fit is bound to both click and touch start without the touch guard. Running it twice
        // gives the same layout, because it depends only on the two sizes.
        __builder.AddAttribute(222, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, FitPlanToView));
        __builder.AddAttribute(223, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, FitPlanToView));
        __builder.OpenComponent<Blazorise.Tooltip>(224);
        __builder.AddAttribute(225, "Text", "Vyplnit");
        __builder.AddAttribute(226, "Placement", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Placement>(Blazorise.Placement.Left));
        __builder.AddAttribute(227, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
          __builder2.OpenComponent<Blazorise.Icon>(228);
          __builder2.AddAttribute(229, "Name", (IconName.BorderOuter));
          __builder2.AddAttribute(230, "Style", "font-size:35px;padding-top:2px;");
          __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
      }
      __builder.CloseElement();
      __builder.AddMarkupContent(231, "\r\n\r\n\r\n");
      // Add node dialog. Its grid binds allNodes as filled by ModalAddNodeShow, and its confirm
      // button runs AddNode.
      __builder.OpenComponent<Blazorise.Modal>(232);
      __builder.AddAttribute(233, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        __builder2.OpenComponent<Blazorise.ModalBackdrop>(234);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(235, "\r\n ");
        __builder2.OpenComponent<Blazorise.ModalContent>(236);
        __builder2.AddAttribute(237, "IsCentered", true);
        __builder2.AddAttribute(238, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.ModalSize>(Blazorise.ModalSize.ExtraLarge));
        __builder2.AddAttribute(239, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
          __builder3.OpenComponent<Blazorise.ModalHeader>(240);
          __builder3.AddAttribute(241, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.ModalTitle>(242);
            __builder4.AddAttribute(243, "Style", "color: black");
            __builder4.AddAttribute(244, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(245, "Přidání prvku");
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(246, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalBody>(247);
          __builder3.AddAttribute(248, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.DataGrid.DataGrid<Rentador.Core.NodeLocationSelect>>(249);
            __builder4.AddAttribute(250, "Data", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Rentador.Core.NodeLocationSelect>>(allNodes));
            __builder4.AddAttribute(251, "Filterable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(252, "FilterMethod", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.DataGrid.DataGridFilterMethod>(DataGridFilterMethod.Contains));
            __builder4.AddAttribute(253, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(254, "SortMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.DataGrid.DataGridSortMode>(DataGridSortMode.Multiple));
            __builder4.AddAttribute(255, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
            // The page size equals the number of rows, so every row sits on one page.
            __builder4.AddAttribute(256, "PageSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(allNodes.Count));
            __builder4.AddAttribute(257, "Striped", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            // Built-in row selection is off; clicking a row toggles its IsSelected flag instead,
            // and that flag is what AddNode reads.
            __builder4.AddAttribute(258, "RowSelectable", ((System.Func<Rentador.Core.NodeLocationSelect,System.Boolean>)((item) => {
                return false; 
            }
            )));
            __builder4.AddAttribute(259, "Hoverable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(260, "RowClicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Blazorise.DataGrid.DataGridRowMouseEventArgs<Rentador.Core.NodeLocationSelect>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Blazorise.DataGrid.DataGridRowMouseEventArgs<Rentador.Core.NodeLocationSelect>>(this, (item) => { item.Item.IsSelected = !item.Item.IsSelected; })));
            // Keeps filteredAddNodes in step with the grid's filter, so the header checkbox acts
            // only on the rows that pass it.
            __builder4.AddAttribute(261, "FilteredDataChanged", ((System.Action<System.Collections.Generic.IEnumerable<Rentador.Core.NodeLocationSelect>>)((data) => {
                filteredAddNodes = data.ToList(); 
            }
            )));
            __builder4.AddAttribute(262, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridCheckColumn<Rentador.Core.NodeLocationSelect>>(263);
              __builder5.AddAttribute(264, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("IsSelected"));
              __builder5.AddAttribute(265, "Caption", "");
              __builder5.AddAttribute(266, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
              __builder5.AddAttribute(267, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(268, "Filterable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(269, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.AddAttribute(270, "HeaderTextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              // The filter cell of the check column holds a checkbox that sets or clears
              // IsSelected on every filtered row through CheckFilteredAddNodes.
              __builder5.AddAttribute(271, "FilterTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Blazorise.DataGrid.FilterContext>)((context) => (__builder6) => {
                __builder6.OpenComponent<Blazorise.Check<System.Boolean>>(272);
                __builder6.AddAttribute(273, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, (value) => { CheckFilteredAddNodes(value); }))
                );
                __builder6.CloseComponent();
              }
              ));
              // Each row's checkbox reads and writes IsSelected directly.
              __builder5.AddAttribute(274, "DisplayTemplate", ((Microsoft.AspNetCore.Components.RenderFragment<Rentador.Core.NodeLocationSelect>)((context) => (__builder6) => {
                __builder6.OpenComponent<Blazorise.Check<System.Boolean>>(275);
                __builder6.AddAttribute(276, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(context.IsSelected));
                __builder6.AddAttribute(277, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, (value) => { context.IsSelected = value; }))
                );
                __builder6.CloseComponent();
              }
              )));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(278, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(279);
              __builder5.AddAttribute(280, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Name"));
              __builder5.AddAttribute(281, "Caption", "Název");
              __builder5.AddAttribute(282, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(283, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(284);
              __builder5.AddAttribute(285, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Type"));
              __builder5.AddAttribute(286, "Caption", "Typ");
              __builder5.AddAttribute(287, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(288, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(289);
              __builder5.AddAttribute(290, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Number"));
              __builder5.AddAttribute(291, "Caption", "Adresa");
              __builder5.AddAttribute(292, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(293, "Width", "5rem");
              __builder5.AddAttribute(294, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(295, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(296);
              __builder5.AddAttribute(297, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("ConnectedDevice"));
              __builder5.AddAttribute(298, "Caption", "Zařízení");
              __builder5.AddAttribute(299, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(300, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(301);
              __builder5.AddAttribute(302, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("GatewayName"));
              __builder5.AddAttribute(303, "Caption", "Brána");
              __builder5.AddAttribute(304, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(305, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalFooter>(306);
          __builder3.AddAttribute(307, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.Button>(308);
            __builder4.AddAttribute(309, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Danger));
            __builder4.AddAttribute(310, "Clicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, AddNode)));
            __builder4.AddAttribute(311, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(312, "Přidat vybrané");
            }
            ));
            __builder4.CloseComponent();
            __builder4.AddMarkupContent(313, "\r\n   ");
            __builder4.OpenComponent<Blazorise.Button>(314);
            __builder4.AddAttribute(315, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Secondary));
            // Cancel only hides the dialog. Selections are discarded because the next Show
            // rebuilds the rows.
            __builder4.AddAttribute(316, "Clicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => modalAddNode.Hide())));
            __builder4.AddAttribute(317, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddContent(318, "Storno");
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
      }
      ));
      // Stores the Modal instance in modalAddNode once the component exists; ModalAddNodeShow and
      // AddNode call Show and Hide on it.
      __builder.AddComponentReferenceCapture(319, (__value) => {
                      modalAddNode = (Blazorise.Modal)__value;
      }
      );
      __builder.CloseComponent();
      __builder.AddMarkupContent(320, "\r\n\r\n");
      // Remove node dialog. It uses the same grid bound to allNodes, but ModalRemoveNodeShow fills
      // it with the nodes already on the plan, and the confirm button runs RemoveNode.
      __builder.OpenComponent<Blazorise.Modal>(321);
      __builder.AddAttribute(322, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        __builder2.OpenComponent<Blazorise.ModalBackdrop>(323);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(324, "\r\n ");
        __builder2.OpenComponent<Blazorise.ModalContent>(325);
        __builder2.AddAttribute(326, "IsCentered", true);
        __builder2.AddAttribute(327, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.ModalSize>(Blazorise.ModalSize.ExtraLarge));
        __builder2.AddAttribute(328, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
          __builder3.OpenComponent<Blazorise.ModalHeader>(329);
          __builder3.AddAttribute(330, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.ModalTitle>(331);
            __builder4.AddAttribute(332, "Style", "color: black");
            __builder4.AddAttribute(333, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(334, "Odebrání prvku");
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(335, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalBody>(336);
          __builder3.AddAttribute(337, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.DataGrid.DataGrid<Rentador.Core.NodeLocationSelect>>(338);
            __builder4.AddAttribute(339, "Data", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Rentador.Core.NodeLocationSelect>>(allNodes));
            __builder4.AddAttribute(340, "Filterable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(341, "FilterMethod", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.DataGrid.DataGridFilterMethod>(DataGridFilterMethod.Contains));
            __builder4.AddAttribute(342, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(343, "SortMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.DataGrid.DataGridSortMode>(DataGridSortMode.Multiple));
            __builder4.AddAttribute(344, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
            __builder4.AddAttribute(345, "PageSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(allNodes.Count));
            __builder4.AddAttribute(346, "Striped", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(347, "RowSelectable", ((System.Func<Rentador.Core.NodeLocationSelect,System.Boolean>)((item) => {
                return false; 
            }
            )));
            __builder4.AddAttribute(348, "Hoverable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(349, "RowClicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Blazorise.DataGrid.DataGridRowMouseEventArgs<Rentador.Core.NodeLocationSelect>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Blazorise.DataGrid.DataGridRowMouseEventArgs<Rentador.Core.NodeLocationSelect>>(this, (item) => { item.Item.IsSelected = !item.Item.IsSelected; })));
            __builder4.AddAttribute(350, "FilteredDataChanged", ((System.Action<System.Collections.Generic.IEnumerable<Rentador.Core.NodeLocationSelect>>)((data) => {
                // Filtered rows go to filteredRemoveNodes, which CheckFilteredRemoveNodes reads.
                filteredRemoveNodes = data.ToList(); 
            }
            )));
            __builder4.AddAttribute(351, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridCheckColumn<Rentador.Core.NodeLocationSelect>>(352);
              __builder5.AddAttribute(353, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("IsSelected"));
              __builder5.AddAttribute(354, "Caption", "");
              __builder5.AddAttribute(355, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
              __builder5.AddAttribute(356, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(357, "Filterable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(358, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.AddAttribute(359, "HeaderTextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.AddAttribute(360, "FilterTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Blazorise.DataGrid.FilterContext>)((context) => (__builder6) => {
                __builder6.OpenComponent<Blazorise.Check<System.Boolean>>(361);
                __builder6.AddAttribute(362, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, (value) => { CheckFilteredRemoveNodes(value); }))
                );
                __builder6.CloseComponent();
              }
              ));
              __builder5.AddAttribute(363, "DisplayTemplate", ((Microsoft.AspNetCore.Components.RenderFragment<Rentador.Core.NodeLocationSelect>)((context) => (__builder6) => {
                __builder6.OpenComponent<Blazorise.Check<System.Boolean>>(364);
                __builder6.AddAttribute(365, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(context.IsSelected));
                __builder6.AddAttribute(366, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, (value) => { context.IsSelected = value; }))
                );
                __builder6.CloseComponent();
              }
              )));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(367, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(368);
              __builder5.AddAttribute(369, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Name"));
              __builder5.AddAttribute(370, "Caption", "Název");
              __builder5.AddAttribute(371, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(372, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(373);
              __builder5.AddAttribute(374, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Type"));
              __builder5.AddAttribute(375, "Caption", "Typ");
              __builder5.AddAttribute(376, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(377, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(378);
              __builder5.AddAttribute(379, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Number"));
              __builder5.AddAttribute(380, "Caption", "Adresa");
              __builder5.AddAttribute(381, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(382, "Width", "5rem");
              __builder5.AddAttribute(383, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(384, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(385);
              __builder5.AddAttribute(386, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("ConnectedDevice"));
              __builder5.AddAttribute(387, "Caption", "Zařízení");
              __builder5.AddAttribute(388, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(389, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.NodeLocationSelect>>(390);
              __builder5.AddAttribute(391, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("GatewayName"));
              __builder5.AddAttribute(392, "Caption", "Brána");
              __builder5.AddAttribute(393, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(394, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalFooter>(395);
          __builder3.AddAttribute(396, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.Button>(397);
            __builder4.AddAttribute(398, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Danger));
            __builder4.AddAttribute(399, "Clicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, RemoveNode)));
            __builder4.AddAttribute(400, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(401, "Odebrat vybrané");
            }
            ));
            __builder4.CloseComponent();
            __builder4.AddMarkupContent(402, "\r\n   ");
            __builder4.OpenComponent<Blazorise.Button>(403);
            __builder4.AddAttribute(404, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Secondary));
            __builder4.AddAttribute(405, "Clicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => modalRemoveNode.Hide())));
            __builder4.AddAttribute(406, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddContent(407, "Storno");
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
      }
      ));
      __builder.AddComponentReferenceCapture(408, (__value) => {
                      modalRemoveNode = (Blazorise.Modal)__value;
      }
      );
      __builder.CloseComponent();
      __builder.AddMarkupContent(409, "\r\n\r\n");
      // Add group dialog with a single name column. ModalAddGroupShow supplies the rows, and
      // AddGroup uses the ticked ones.
      __builder.OpenComponent<Blazorise.Modal>(410);
      __builder.AddAttribute(411, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        __builder2.OpenComponent<Blazorise.ModalBackdrop>(412);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(413, "\r\n ");
        __builder2.OpenComponent<Blazorise.ModalContent>(414);
        __builder2.AddAttribute(415, "IsCentered", true);
        __builder2.AddAttribute(416, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.ModalSize>(Blazorise.ModalSize.ExtraLarge));
        __builder2.AddAttribute(417, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
          __builder3.OpenComponent<Blazorise.ModalHeader>(418);
          __builder3.AddAttribute(419, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.ModalTitle>(420);
            __builder4.AddAttribute(421, "Style", "color: black");
            __builder4.AddAttribute(422, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(423, "Přidání skupiny");
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(424, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalBody>(425);
          __builder3.AddAttribute(426, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.DataGrid.DataGrid<Rentador.Core.GroupLocationSelect>>(427);
            __builder4.AddAttribute(428, "Data", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Rentador.Core.GroupLocationSelect>>(allGroups));
            __builder4.AddAttribute(429, "Filterable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(430, "FilterMethod", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.DataGrid.DataGridFilterMethod>(DataGridFilterMethod.Contains));
            __builder4.AddAttribute(431, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(432, "SortMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.DataGrid.DataGridSortMode>(DataGridSortMode.Multiple));
            __builder4.AddAttribute(433, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
            __builder4.AddAttribute(434, "PageSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(allGroups.Count));
            __builder4.AddAttribute(435, "Striped", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(436, "RowSelectable", ((System.Func<Rentador.Core.GroupLocationSelect,System.Boolean>)((item) => {
                return false; 
            }
            )));
            __builder4.AddAttribute(437, "Hoverable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(438, "RowClicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Blazorise.DataGrid.DataGridRowMouseEventArgs<Rentador.Core.GroupLocationSelect>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Blazorise.DataGrid.DataGridRowMouseEventArgs<Rentador.Core.GroupLocationSelect>>(this, (item) => { item.Item.IsSelected = !item.Item.IsSelected; })));
            __builder4.AddAttribute(439, "FilteredDataChanged", ((System.Action<System.Collections.Generic.IEnumerable<Rentador.Core.GroupLocationSelect>>)((data) => {
                filteredAddGroups = data.ToList(); 
            }
            )));
            __builder4.AddAttribute(440, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridCheckColumn<Rentador.Core.GroupLocationSelect>>(441);
              __builder5.AddAttribute(442, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("IsSelected"));
              __builder5.AddAttribute(443, "Caption", "");
              __builder5.AddAttribute(444, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
              __builder5.AddAttribute(445, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(446, "Filterable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(447, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.AddAttribute(448, "HeaderTextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.AddAttribute(449, "Width", "auto");
              __builder5.AddAttribute(450, "FilterTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Blazorise.DataGrid.FilterContext>)((context) => (__builder6) => {
                __builder6.OpenComponent<Blazorise.Check<System.Boolean>>(451);
                __builder6.AddAttribute(452, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, (value) => { CheckFilteredAddGroups(value); }))
                );
                __builder6.CloseComponent();
              }
              ));
              __builder5.AddAttribute(453, "DisplayTemplate", ((Microsoft.AspNetCore.Components.RenderFragment<Rentador.Core.GroupLocationSelect>)((context) => (__builder6) => {
                __builder6.OpenComponent<Blazorise.Check<System.Boolean>>(454);
                __builder6.AddAttribute(455, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(context.IsSelected));
                __builder6.AddAttribute(456, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, (value) => { context.IsSelected = value; }))
                );
                __builder6.CloseComponent();
              }
              )));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(457, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.GroupLocationSelect>>(458);
              __builder5.AddAttribute(459, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Name"));
              __builder5.AddAttribute(460, "Caption", "Název");
              __builder5.AddAttribute(461, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(462, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalFooter>(463);
          __builder3.AddAttribute(464, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.Button>(465);
            __builder4.AddAttribute(466, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Danger));
            __builder4.AddAttribute(467, "Clicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, AddGroup)));
            __builder4.AddAttribute(468, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(469, "Přidat vybrané");
            }
            ));
            __builder4.CloseComponent();
            __builder4.AddMarkupContent(470, "\r\n   ");
            __builder4.OpenComponent<Blazorise.Button>(471);
            __builder4.AddAttribute(472, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Secondary));
            __builder4.AddAttribute(473, "Clicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => modalAddGroup.Hide())));
            __builder4.AddAttribute(474, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddContent(475, "Storno");
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
      }
      ));
      __builder.AddComponentReferenceCapture(476, (__value) => {
                      modalAddGroup = (Blazorise.Modal)__value;
      }
      );
      __builder.CloseComponent();
      __builder.AddMarkupContent(477, "\r\n\r\n");
      // Remove group dialog. The rows are the groups already on the plan, and RemoveGroup acts on
      // the ticked ones.
      __builder.OpenComponent<Blazorise.Modal>(478);
      __builder.AddAttribute(479, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        __builder2.OpenComponent<Blazorise.ModalBackdrop>(480);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(481, "\r\n ");
        __builder2.OpenComponent<Blazorise.ModalContent>(482);
        __builder2.AddAttribute(483, "IsCentered", true);
        __builder2.AddAttribute(484, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.ModalSize>(Blazorise.ModalSize.ExtraLarge));
        __builder2.AddAttribute(485, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
          __builder3.OpenComponent<Blazorise.ModalHeader>(486);
          __builder3.AddAttribute(487, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.ModalTitle>(488);
            __builder4.AddAttribute(489, "Style", "color: black");
            __builder4.AddAttribute(490, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(491, "Odebrání skupiny");
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(492, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalBody>(493);
          __builder3.AddAttribute(494, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.DataGrid.DataGrid<Rentador.Core.GroupLocationSelect>>(495);
            __builder4.AddAttribute(496, "Data", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Rentador.Core.GroupLocationSelect>>(allGroups));
            __builder4.AddAttribute(497, "Filterable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(498, "FilterMethod", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.DataGrid.DataGridFilterMethod>(DataGridFilterMethod.Contains));
            __builder4.AddAttribute(499, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(500, "SortMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.DataGrid.DataGridSortMode>(DataGridSortMode.Multiple));
            __builder4.AddAttribute(501, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
            __builder4.AddAttribute(502, "PageSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(allGroups.Count));
            __builder4.AddAttribute(503, "Striped", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(504, "RowSelectable", ((System.Func<Rentador.Core.GroupLocationSelect,System.Boolean>)((item) => {
                return false; 
            }
            )));
            __builder4.AddAttribute(505, "Hoverable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder4.AddAttribute(506, "RowClicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Blazorise.DataGrid.DataGridRowMouseEventArgs<Rentador.Core.GroupLocationSelect>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Blazorise.DataGrid.DataGridRowMouseEventArgs<Rentador.Core.GroupLocationSelect>>(this, (item) => { item.Item.IsSelected = !item.Item.IsSelected; })));
            __builder4.AddAttribute(507, "FilteredDataChanged", ((System.Action<System.Collections.Generic.IEnumerable<Rentador.Core.GroupLocationSelect>>)((data) => {
                filteredRemoveGroups = data.ToList(); 
            }
            )));
            __builder4.AddAttribute(508, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridCheckColumn<Rentador.Core.GroupLocationSelect>>(509);
              __builder5.AddAttribute(510, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("IsSelected"));
              __builder5.AddAttribute(511, "Caption", "");
              __builder5.AddAttribute(512, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(false));
              __builder5.AddAttribute(513, "Editable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(514, "Filterable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.AddAttribute(515, "TextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.AddAttribute(516, "HeaderTextAlignment", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.TextAlignment>(TextAlignment.Center));
              __builder5.AddAttribute(517, "Width", "auto");
              __builder5.AddAttribute(518, "FilterTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Blazorise.DataGrid.FilterContext>)((context) => (__builder6) => {
                __builder6.OpenComponent<Blazorise.Check<System.Boolean>>(519);
                __builder6.AddAttribute(520, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, (value) => { CheckFilteredRemoveGroups(value); }))
                );
                __builder6.CloseComponent();
              }
              ));
              __builder5.AddAttribute(521, "DisplayTemplate", ((Microsoft.AspNetCore.Components.RenderFragment<Rentador.Core.GroupLocationSelect>)((context) => (__builder6) => {
                __builder6.OpenComponent<Blazorise.Check<System.Boolean>>(522);
                __builder6.AddAttribute(523, "Checked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(context.IsSelected));
                __builder6.AddAttribute(524, "CheckedChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, (value) => { context.IsSelected = value; }))
                );
                __builder6.CloseComponent();
              }
              )));
              __builder5.CloseComponent();
              __builder5.AddMarkupContent(525, "\r\n    ");
              __builder5.OpenComponent<Blazorise.DataGrid.DataGridColumn<Rentador.Core.GroupLocationSelect>>(526);
              __builder5.AddAttribute(527, "Field", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("Name"));
              __builder5.AddAttribute(528, "Caption", "Název");
              __builder5.AddAttribute(529, "Sortable", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
              __builder5.CloseComponent();
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
          __builder3.AddMarkupContent(530, "\r\n  ");
          __builder3.OpenComponent<Blazorise.ModalFooter>(531);
          __builder3.AddAttribute(532, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
            __builder4.OpenComponent<Blazorise.Button>(533);
            __builder4.AddAttribute(534, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Danger));
            __builder4.AddAttribute(535, "Clicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, RemoveGroup)));
            __builder4.AddAttribute(536, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddMarkupContent(537, "Odebrat vybrané");
            }
            ));
            __builder4.CloseComponent();
            __builder4.AddMarkupContent(538, "\r\n   ");
            __builder4.OpenComponent<Blazorise.Button>(539);
            __builder4.AddAttribute(540, "Color", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Blazorise.Color>(Blazorise.Color.Secondary));
            __builder4.AddAttribute(541, "Clicked", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => modalRemoveGroup.Hide())));
            __builder4.AddAttribute(542, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
              __builder5.AddContent(543, "Storno");
            }
            ));
            __builder4.CloseComponent();
          }
          ));
          __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
      }
      ));
      __builder.AddComponentReferenceCapture(544, (__value) => {
                         modalRemoveGroup = (Blazorise.Modal)__value;
      }
      );
      __builder.CloseComponent();
#pragma warning restore 1998
    }

    /// <summary>
    /// Decides whether a requested render goes ahead, using two flags. While PreventRender is
    /// clear, every render proceeds. When PreventRender is set, a pending parametersHasSet lets one
    /// render through; otherwise the flag is cleared and this one request is skipped. So a mouse
    /// move without a held button re-renders nothing, because its only request is the automatic one
    /// after the event. During a drag, one of the two requests, the explicit one or the automatic
    /// one, is dropped and the other renders.
    /// </summary>
    protected override bool ShouldRender()
    {
      if (!PreventRender)
      {
        return true;
      }

      // parametersHasSet is cleared only on this path, so it stays set through any number of
      // ordinary renders until a mouse move consumes it. This path leaves PreventRender set, so
      // the next request is the one that gets skipped.
      if (parametersHasSet)
      {
        parametersHasSet = false;
        return true;
      }

      // Clearing the flag here means only a single request is suppressed per mouse move.
      PreventRender = false;
      return false;
    }

    /// <summary>
    /// Runs only on the first render. The wrapper now exists in the page, so its size is measured
    /// by script, the image size is read again, the image is fitted and the result rendered. Later
    /// renders leave layout to the event handlers.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // getCanvasSize returns the width and then the height in pixels of the element with
            // the given id.
            var canvasSizeArray = await jsRuntime.InvokeAsync<int[]>("getCanvasSize", "canvasWrapper");
            canvasSize = new Size(canvasSizeArray[0], canvasSizeArray[1]);
            // Read again right before fitting, so FitPlanToView uses the current image's size.
            planOriginalSize = GetSize(planFile);
            FitPlanToView();
            // A component isn't re-rendered automatically after OnAfterRenderAsync, so the new
            // layout needs this explicit request.
            StateHasChanged();
        }
    }
    /// <summary>
    /// Runs after OnInitialized and again whenever the parent renders. It moves the change-event
    /// handlers to a new FloorplanObject, recomputes planFile and planOriginalSize, and flags for
    /// ShouldRender that parameters were set.
    /// </summary>
    protected override void OnParametersSet()
    {
        // subscribedFloorplan records which floorplan holds the handlers, so they are attached
        // once per instance and removed from the previous one. On the first call it already equals
        // FloorplanObject, because OnInitialized subscribed, so nothing is attached twice.
        if (subscribedFloorplan != FloorplanObject)
        {
            if (subscribedFloorplan != null)
            {
                subscribedFloorplan.NodesChanged -= Floorplan_NodesChanged;
                subscribedFloorplan.GroupsChanged -= Floorplan_GroupsChanged;
            }
            if (FloorplanObject != null)
            {
                FloorplanObject.NodesChanged += Floorplan_NodesChanged;
                FloorplanObject.GroupsChanged += Floorplan_GroupsChanged;
            }
            // When FloorplanObject is null, nothing stays subscribed and this becomes null.
            subscribedFloorplan = FloorplanObject;
        }

        if (FloorplanObject != null)
        {
            // Checks the physical file under data/plans in the web root but stores the URL
            // relative to the site; for example, a plan file a.png gives data/plans/a.png when
            // present. A missing file falls back to planFileNoImage.
            planFile = File.Exists(Path.Combine(folderWebPlans, FloorplanObject.File)) ? Path.Combine("data/plans", FloorplanObject.File) : planFileNoImage;
        }
        else
        {
            planFile = planFileNoImage;
        }

        // The image is read from disk on every parameter set.
        planOriginalSize = GetSize(planFile);

        parametersHasSet = true;

        // Together with parametersHasSet, this request gets past a pending PreventRender.
        StateHasChanged();

    }

    /// <summary>
    /// Creates the lists before the first render, because the dialog fragments read allNodes.Count
    /// and allGroups.Count for their page size.
    /// </summary>
    protected override void OnInitialized()
    {
        allNodes = new List<NodeLocationSelect>();
        filteredAddNodes = new List<NodeLocationSelect>();
        filteredRemoveNodes = new List<NodeLocationSelect>();

        allGroups = new List<GroupLocationSelect>();
        filteredAddGroups = new List<GroupLocationSelect>();
        filteredRemoveGroups = new List<GroupLocationSelect>();

        // Physical folder where a plan file must exist for planFile to point at it.
        folderWebPlans = Path.Combine(environment.WebRootPath, "data/plans");


        PreventRender = false;

        // The reference lets the RegisterHelper script call into browserResizeService. It is kept
        // so Dispose can unregister and release it.
        resizeReference = DotNetObjectReference.Create(browserResizeService);
        // These script calls are not awaited, so initialisation continues without waiting for
        // them.
        jsRuntime.InvokeVoidAsync("RegisterHelper", resizeReference);
        // StopTouch receives the image element's id, floorplan-img.
        jsRuntime.InvokeVoidAsync("StopTouch", "floorplan-img");
        // Browser_OnResize measures the wrapper again and refits the image on each resize
        // notification.
        browserResizeService.OnResize += Browser_OnResize;

        if (FloorplanObject != null)
        {
            // Subscribed for the FloorplanObject present at initialization. OnParametersSet moves
            // the handlers when the parent passes another one, and Dispose removes them.
            FloorplanObject.NodesChanged += Floorplan_NodesChanged;
            FloorplanObject.GroupsChanged += Floorplan_GroupsChanged;
            planFile = File.Exists(Path.Combine(folderWebPlans, FloorplanObject.File)) ? Path.Combine("data/plans", FloorplanObject.File) : planFileNoImage;
        }
        else
        {
            planFile = planFileNoImage;
        }
        // Records the subscription so OnParametersSet doesn't add the handlers a second time.
        subscribedFloorplan = FloorplanObject;
        planOriginalSize = GetSize(planFile);
        // Runs with the default 100 by 100 canvas and the default plan size; the real fit happens
        // after the first render.
        CenterPointCorrection();
    }

    /// <summary>
    /// Turns on all group flags. It runs as a click callback, so the component renders afterwards
    /// without an explicit request.
    /// </summary>
    private void ShowAllGroups()
    {
        showGroupAuto = true;
        showGroupDali = true;
        showGroupPS = true;
    }

    /// <summary>
    /// Resets the node filters to their defaults: every type shown and the restriction to
    /// unconnected nodes off.
    /// </summary>
    private void ShowAllNodes()
    {
        showUnconnected = false;
        showMicroDali = true;
        showPSLight = true;
        showPSPlug = true;
        showPSUnknown = true;
        showLux = true;
    }

    /// <summary>
    /// These hover handlers open the panel on mouse down and close it on mouse leave, but only
    /// until a touch toggle has set touch; after that, only TogglePanel moves the panel.
    /// </summary>
    private void ShowPanel()
    {
        if (!touch)
        {
            rightPanel = 0;
            StateHasChanged();
        }
    }

    private void HidePanel()
    {
        if (!touch)
        {
            rightPanel = -250;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Touch start flips the panel between 0 (shown) and -250 (hidden) and sets touch, which
    /// disables the hover handlers so mouse events that follow don't move the panel. Only a mouse
    /// click on a zoom button clears touch again.
    /// </summary>
    private void TogglePanel()
    {
        touch = true;
        if (rightPanel == -250)
            rightPanel = 0;
        else
            rightPanel = -250;
        StateHasChanged();
    }

    /// <summary>
    /// Filter panel counterparts of ShowPanel, HidePanel and TogglePanel, using rightFilter.
    /// </summary>
    private void ShowFilter()
    {
        if (!touch)
        {
            rightFilter = 0;
            StateHasChanged();
        }
    }

    private void HideFilter()
    {
        if (!touch)
        {
            rightFilter = -250;
            StateHasChanged();
        }
    }

    private void ToggleFilter()
    {
        touch = true;
        if (rightFilter == -250)
            rightFilter = 0;
        else
            rightFilter = -250;
        StateHasChanged();
    }

    /// <summary>
    /// Converts a stored location, in image pixels from the image centre, into wrapper pixels.
    /// Example: location (100, -40) at scale 0.5 with the centre at (500, 300) gives (550, 280).
    /// </summary>
    private PointF GetActualLocation(NodeLocation nodeLocation)
    {
      var actualScale = GetActualScale();
      return new PointF(centerPoint.X + nodeLocation.Location.X * actualScale, centerPoint.Y + nodeLocation.Location.Y * actualScale);
    }

    /// <summary>
    /// The display scale is the displayed width divided by the original width; a 2000 px wide image
    /// shown 800 px wide gives 0.4. Width alone is enough because every size change in this
    /// component scales both dimensions by the same ratio.
    /// </summary>
    private float GetActualScale()
    {
      return planSize.Width / planOriginalSize.Width;
    }

    /// <summary>
    /// Offers every node of every gateway that isn't already on the plan, compared by Id, as an
    /// unselected row at location zero; AddNode assigns the real location. The filtered list stays
    /// empty until the grid reports its filter again.
    /// </summary>
    private void ModalAddNodeShow()
    {
        allNodes.Clear();
        filteredAddNodes.Clear();
        foreach (Gateway gateway in controlPanel.Gateways)
        {
            foreach (Node node in gateway.Nodes)
            {
                // A FindIndex result below 0 means no node on the plan has this Id.
                if(FloorplanObject.Nodes.FindIndex(n => n.Node.Id == node.Id) < 0)
                {
                    allNodes.Add(new NodeLocationSelect(new NodeLocation(node, new PointF())) {IsSelected=false });
                }
            }
        }        
        modalAddNode.Show();
    }

    /// <summary>
    /// Lists the nodes already on the plan. Each is wrapped without setting IsSelected, so its
    /// starting value comes from NodeLocationSelect.
    /// </summary>
    private void ModalRemoveNodeShow()
    {
        allNodes.Clear();
        filteredRemoveNodes.Clear();
        foreach (NodeLocation nodeLocation in FloorplanObject.Nodes)
        {
             allNodes.Add(new NodeLocationSelect(nodeLocation));             
        }        
        modalRemoveNode.Show();
    }

    /// <summary>
    /// Sets IsSelected on the rows the grid's filter last reported, then requests a render so the
    /// row checkboxes update. If the grid hasn't reported since the dialog opened, the list is
    /// empty and nothing changes.
    /// </summary>
    private void CheckFilteredAddNodes(bool value)
    {
       foreach(NodeLocationSelect item in filteredAddNodes)
        {
            item.IsSelected = value;
        }
      StateHasChanged();
    }

    private void CheckFilteredRemoveNodes(bool value)
    {
       foreach(NodeLocationSelect item in filteredRemoveNodes)
        {
            item.IsSelected = value;
        }
      StateHasChanged();
    }

    /// <summary>
    /// Places every ticked candidate at addObjectPoint and hands it to ControlPanel. Each
    /// assignment copies the PointF value, so all added nodes start at the same spot but can be
    /// moved independently. With nothing ticked, only ItemAdded and Hide run.
    /// </summary>
    private void AddNode()
    {
        foreach (NodeLocationSelect nodeLocation in allNodes.FindAll(n => n.IsSelected))
        {
            nodeLocation.NodeLocation.Location = addObjectPoint;
            controlPanel.AddToFloorplan(FloorplanObject, nodeLocation.NodeLocation);
        }
        // The owner is notified once, after all additions have been made.
        ItemAdded?.Invoke();
        modalAddNode.Hide();

    }

    /// <summary>
    /// Hands every ticked node to ControlPanel for removal and closes the dialog. If ControlPanel
    /// then raises NodesChanged, Floorplan_NodesChanged re-renders.
    /// </summary>
    private void RemoveNode()
    {
        foreach (NodeLocationSelect nodeLocation in allNodes.FindAll(n => n.IsSelected))
        {
            controlPanel.RemoveFromFloorplan(FloorplanObject, nodeLocation.NodeLocation);
        }
        modalRemoveNode.Hide();
    }

    /// <summary>
    /// Offers every ControlPanel group not already on the plan, compared by Id, as an unselected
    /// row at location zero.
    /// </summary>
    private void ModalAddGroupShow()
    {
        allGroups.Clear();
        filteredAddGroups.Clear();
        foreach (Group group in controlPanel.Groups)
        {
            if(FloorplanObject.Groups.FindIndex(g => g.Group.Id == group.Id) < 0)
            {
                allGroups.Add(new GroupLocationSelect(new GroupLocation(group, new PointF())){ IsSelected = false});
            }
        }        
        modalAddGroup.Show();
    }

    /// <summary>
    /// Lists the groups already on the plan so they can be removed.
    /// </summary>
    private void ModalRemoveGroupShow()
    {
        allGroups.Clear();
        filteredRemoveGroups.Clear();
        foreach (GroupLocation groupLocation in FloorplanObject.Groups)
        {
             allGroups.Add(new GroupLocationSelect(groupLocation));             
        }        
        modalRemoveGroup.Show();
    }

    /// <summary>
    /// Group counterparts of CheckFilteredAddNodes: they set or clear IsSelected on the rows the
    /// grid last reported as filtered.
    /// </summary>
    private void CheckFilteredAddGroups(bool value)
    {
       foreach(GroupLocationSelect item in filteredAddGroups)
        {
            item.IsSelected = value;
        }
      StateHasChanged();
    }

    private void CheckFilteredRemoveGroups(bool value)
    {
       foreach(GroupLocationSelect item in filteredRemoveGroups)
        {
            item.IsSelected = value;
        }
      StateHasChanged();
    }

    /// <summary>
    /// Same as AddNode, for groups: each ticked group is placed at addObjectPoint and added through
    /// ControlPanel, and then ItemAdded runs.
    /// </summary>
    private void AddGroup()
    {
        foreach (GroupLocationSelect groupLocation in allGroups.FindAll(g => g.IsSelected))
        {
            groupLocation.GroupLocation.Location = addObjectPoint;
            controlPanel.AddToFloorplan(FloorplanObject, groupLocation.GroupLocation);
        }
        ItemAdded?.Invoke();
        modalAddGroup.Hide();

    }

    /// <summary>
    /// Removes every ticked group through ControlPanel and closes the dialog.
    /// </summary>
    private void RemoveGroup()
    {
        foreach (GroupLocationSelect groupLocation in allGroups.FindAll(g => g.IsSelected))
        {
            controlPanel.RemoveFromFloorplan(FloorplanObject, groupLocation.GroupLocation);
        }
        modalRemoveGroup.Hide();
    }

    /// <summary>
    /// Scales the image to fit the wrapper along the axis where it overflows more, centres it and
    /// recomputes addObjectPoint. Example: a 2000 by 1000 image in an 800 by 600 wrapper has a
    /// height ratio of 1.67 and a width ratio of 2.5. Width governs, so the ratio is 0.4, planSize
    /// becomes 800 by 400 and the centre is (400, 300).
    /// </summary>
    private void FitPlanToView()
    {
        var originalSize = planOriginalSize;
        // The axis on which the image overflows the wrapper more, or fills it less, decides the
        // ratio; when both ratios are equal, width is used.
        float maxScale = (originalSize.Height/canvasSize.Height > originalSize.Width/canvasSize.Width) ? canvasSize.Height : canvasSize.Width;
        float maxOriginalScale = (originalSize.Height/canvasSize.Height > originalSize.Width/canvasSize.Width) ? originalSize.Height : originalSize.Width;
        float ratio = maxScale / maxOriginalScale;

        planSize = new SizeF(originalSize.Width * ratio, originalSize.Height * ratio);
        // These halves use integer division: an odd wrapper width of 801 gives a centre X of 400.
        centerPoint = new PointF(canvasSize.Width / 2, canvasSize.Height / 2);
        // Same formula as in CenterPointCorrection, with ratio as the scale. Continuing the
        // example: ((800 - 80 - 400) / 0.4, (60 - 300) / 0.4) = (800, -600), which maps back to
        // wrapper point (720, 60).
        addObjectPoint = new PointF((canvasSize.Width - (canvasSize.Width / 10) - centerPoint.X) / ratio , (canvasSize.Height / 10 - centerPoint.Y) / ratio);
    }

    /// <summary>
    /// Enlarges the image by 10 percent and clamps the centre. Mouse calls are skipped while touch
    /// is set, and every call then records whether it came from touch. So a tap zooms from touch
    /// start, the click that follows is dropped and clears touch, and the next real click works.
    /// </summary>
    private void ZoomIn(bool isTouch)
    {
      if (isTouch || !touch)
      {
        double ratio = 1.1;
        // Example: 800 by 400 becomes 880 by 440. The centre isn't moved toward any focus;
        // CenterPointCorrection only pulls the edges back.
        planSize = new SizeF(Convert.ToSingle(planSize.Width * ratio), Convert.ToSingle(planSize.Height * ratio));
        CenterPointCorrection();
        StateHasChanged();
      }
      touch = isTouch;
    }

    /// <summary>
    /// Shrinks the image by 10 percent; once it is smaller than the wrapper on both axes, it is
    /// refitted instead, so zooming out never goes below the fitted size. Example: 800 by 400 in an
    /// 800 by 600 wrapper becomes 720 by 360, smaller on both axes, and FitPlanToView restores 800
    /// by 400.
    /// </summary>
    private void ZoomOut(bool isTouch)
    {
      if (isTouch || !touch)
      {
        double ratio = 0.9;
        planSize = new SizeF(Convert.ToSingle(planSize.Width * ratio), Convert.ToSingle(planSize.Height * ratio));
        if (planSize.Width < canvasSize.Width && planSize.Height < canvasSize.Height)
        {
          FitPlanToView();
        }
        else
        {
        CenterPointCorrection();
    }
        StateHasChanged();
      }
      // Same touch bookkeeping as in ZoomIn.
      touch = isTouch;
    }

    /// <summary>
    /// Returns the pixel size of an image under the web root, or an empty size when the image can't
    /// be decoded. The stream is opened outside the try, so a file that can't be opened throws to
    /// the caller.
    /// </summary>
    private SizeF GetSize(string picture)
    {
        SizeF planSize = new SizeF();
        using (FileStream stm = new FileStream(Path.Combine(environment.WebRootPath, picture), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            try
            {
                // The two false arguments turn off embedded colour management and image data
                // validation.
                using (System.Drawing.Image img = System.Drawing.Image.FromStream(stm, false, false))
                {
                    planSize = new SizeF(img.Width, img.Height);
                }
            }
            catch { }
        }

        // Zero by zero when decoding failed.
        return planSize;
    }

    /// <summary>
    /// Zooms around the pointer. The wheel delta sets the ratio, and the wrapper's page position
    /// converts the client coordinates into wrapper coordinates. The image centre then moves so the
    /// point under the pointer stays where it is. Shrinking below the wrapper on both axes refits
    /// the image instead.
    /// </summary>
    private async void BECanvas_OnMouseWheel(WheelEventArgs e)
    {
      // Shift doubles the step. Example: DeltaY 100 gives 1.05 without Shift and 1.1 with it,
      // while DeltaY -100 gives 0.95 or 0.9. A positive delta enlarges the image.
      double ratio = 1 + e.DeltaY / (e.ShiftKey ? 1000 : 2000);
      // getCanvasLocation returns the wrapper's left and top offsets, which convert client
      // coordinates into wrapper coordinates.
      var position = await jsRuntime.InvokeAsync<int[]>("getCanvasLocation", "canvasWrapper");
      mousePoint = new PointF(Convert.ToSingle(e.ClientX - position[0]), Convert.ToSingle(e.ClientY - position[1]));
      planSize = new SizeF(Convert.ToSingle(planSize.Width * ratio), Convert.ToSingle(planSize.Height * ratio));
      if (planSize.Width < canvasSize.Width && planSize.Height < canvasSize.Height)
      {
        FitPlanToView();
      }
      else
      {
        // Scales the centre's offset from the pointer by the same ratio. Example: with centre
        // (400, 300), pointer (600, 300) and ratio 1.05, X becomes (400 - 600) * 1.05 + 600 = 390
        // and Y stays 300.
        centerPoint = new PointF(Convert.ToSingle((centerPoint.X - mousePoint.X) * ratio + mousePoint.X), Convert.ToSingle((centerPoint.Y - mousePoint.Y) * ratio + mousePoint.Y));
        CenterPointCorrection();
      }
      // Routed through InvokeAsync because this handler continues after awaiting a script call.
      await InvokeAsync(() => StateHasChanged());
    }

    /// <summary>
    /// Only the primary button (0) starts a pan; its screen position becomes the reference for the
    /// next move.
    /// </summary>
    private void BECanvas_OnMouseDown(MouseEventArgs e)
    {
        isMouseDown = (e.Button == 0);
        if(isMouseDown )
            mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
    }

    /// <summary>
    /// Any touch starts a pan or a pinch. With two or more fingers, the distance between the first
    /// two becomes the pinch baseline; the first finger's screen position becomes the pan
    /// reference.
    /// </summary>
    private void BECanvas_OnTouchStart(TouchEventArgs e)
    {
       isMouseDown = true;
       if(e.Touches.Length > 1)
       {
            // Euclidean distance rounded to whole pixels. Example: fingers at (100, 100) and (130,
            // 140) are 50 px apart.
            touchDistance = Math.Round(Math.Pow(Math.Pow(e.Touches[0].ScreenX - e.Touches[1].ScreenX, 2) + Math.Pow(e.Touches[0].ScreenY - e.Touches[1].ScreenY, 2), 0.5), 0);
            touchScale = touchDistance;
       }
        if(isMouseDown )
            mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
    }

    /// <summary>
    /// A drag ends only when the primary button is released. Releasing another button keeps the
    /// drag going, and an inactive state stays inactive.
    /// </summary>
    private void BECanvas_OnMouseUp(MouseEventArgs e)
    {
        isMouseDown = isMouseDown ? (e.Button != 0) : isMouseDown;
    }

    /// <summary>
    /// Lifting a finger ends the gesture and resets both pinch distances, even when other fingers
    /// remain on the screen.
    /// </summary>
    private void BECanvas_OnTouchEnd(TouchEventArgs e)
    {
        isMouseDown = false;
        touchDistance = 0;
        touchScale = 0;
    }

    /// <summary>
    /// Clamps centerPoint so that an image at least as large as the wrapper on an axis leaves no
    /// gap at either edge, while a smaller image stays entirely inside. Then it recomputes
    /// addObjectPoint for the new centre.
    /// </summary>
    private void CenterPointCorrection()
    {
      // Example with an 800 px wide wrapper: a 1200 px image centred at X 700 has its left edge at
      // 100, so X becomes 600 and the left edge 0. A 600 px image centred at X 200 has its left
      // edge at -100, so X becomes 300.
      if (planSize.Width >= canvasSize.Width)
      {
        if ((centerPoint.X - planSize.Width / 2) > 0)
        {
          centerPoint = new PointF((planSize.Width / 2), centerPoint.Y);
        }
        else if ((centerPoint.X + planSize.Width / 2) < canvasSize.Width)
        {
          centerPoint = new PointF(canvasSize.Width - (planSize.Width / 2), centerPoint.Y);
        }
      }
      else
      {
        if ((centerPoint.X - planSize.Width / 2) < 0)
      {
          centerPoint = new PointF(planSize.Width / 2, centerPoint.Y);
        }
        else if ((centerPoint.X + planSize.Width / 2) > canvasSize.Width)
      {
          centerPoint = new PointF(canvasSize.Width - (planSize.Width / 2), centerPoint.Y);
        }
      }

      // The same rule on the vertical axis.
      if (planSize.Height >= canvasSize.Height)
      {
        if ((centerPoint.Y - planSize.Height / 2) > 0)
        {
          centerPoint = new PointF(centerPoint.X, (planSize.Height / 2));
        }
        else if ((centerPoint.Y + planSize.Height / 2) < canvasSize.Height)
        {
          centerPoint = new PointF(centerPoint.X, canvasSize.Height - (planSize.Height / 2));
        }
      }
      else
      {
        if ((centerPoint.Y - planSize.Height / 2) < 0)
      {
          centerPoint = new PointF(centerPoint.X, planSize.Height / 2);
        }
        else if ((centerPoint.Y + planSize.Height / 2) > canvasSize.Height)
      {
          centerPoint = new PointF(centerPoint.X, canvasSize.Height - (planSize.Height / 2));
        }
      }

      // Puts addObjectPoint at 90 percent of the wrapper's width and 10 percent of its height, in
      // image pixels from the image centre. Example: a wrapper of 800 by 600, centre (400, 300)
      // and scale 0.4 give (800, -600).
      var actualScale = GetActualScale();
      addObjectPoint = new PointF((canvasSize.Width - (canvasSize.Width / 10) - centerPoint.X) / actualScale, (canvasSize.Height / 10 - centerPoint.Y) / actualScale);
    }

    /// <summary>
    /// While the primary button is down, pans by the screen distance moved since the last event. It
    /// raises PreventRender on every move, so a move without a held button renders nothing, and
    /// during a drag ShouldRender lets one of the two render requests through.
    /// </summary>
    private void BECanvas_OnMouseMove(MouseEventArgs e)
    {
        PreventRender = true;
        if (isMouseDown)
        {
            // Example: last point (500, 300) and new point (520, 290) move the centre 20 px right
            // and 10 px up before clamping.
            centerPoint = new PointF(Convert.ToSingle(centerPoint.X - (mousePoint.X - e.ScreenX)),
                                        Convert.ToSingle(centerPoint.Y - (mousePoint.Y - e.ScreenY)));
            CenterPointCorrection();
            mousePoint = new PointF(Convert.ToSingle(e.ScreenX), Convert.ToSingle(e.ScreenY));
            InvokeAsync(() => StateHasChanged());
        }

    }

    /// <summary>
    /// Touch counterpart of dragging. With two or more fingers, the change in their distance since
    /// the last event drives a zoom around their midpoint; with one finger the image pans like a
    /// mouse drag.
    /// </summary>
    private async void BECanvas_OnTouchMove(TouchEventArgs e)
    {
        if (isMouseDown)
        {
            if (e.Touches.Length > 1)
            {
                touchDistance = Math.Round(Math.Pow(Math.Pow(e.Touches[0].ScreenX - e.Touches[1].ScreenX, 2) + Math.Pow(e.Touches[0].ScreenY - e.Touches[1].ScreenY, 2), 0.5), 0);
                // Example: a distance going from 200 to 210 gives 1.02, and from 200 to 190 gives
                // 0.98.
                double ratio = 1 + (touchDistance - touchScale) / 500;
                touchScale = touchDistance;
                // An unchanged distance produces neither a script call nor a render.
                if (ratio != 1)
                {
                  var position = await jsRuntime.InvokeAsync<int[]>("getCanvasLocation", "canvasWrapper");
                  // The midpoint of the two fingers, in wrapper coordinates, is the zoom focus,
                  // and it also replaces the pan reference.
                  mousePoint = CenterPoint(new PointF(Convert.ToSingle(e.Touches[0].ClientX - position[0]), Convert.ToSingle(e.Touches[0].ClientY - position[1])), new PointF(Convert.ToSingle(e.Touches[1].ClientX - position[0]), Convert.ToSingle(e.Touches[1].ClientY - position[1])));
                  planSize = new SizeF(Convert.ToSingle(planSize.Width * ratio), Convert.ToSingle(planSize.Height * ratio));
                  // Same centre update as the wheel handler, keeping the focus in place. Unlike
                  // the wheel handler, this path neither clamps the centre nor refits the image.
                  centerPoint = new PointF(Convert.ToSingle((centerPoint.X - mousePoint.X) * ratio + mousePoint.X), Convert.ToSingle((centerPoint.Y - mousePoint.Y) * ratio + mousePoint.Y));

                  await InvokeAsync(() => StateHasChanged());
                }
            }
            else
            {
                // One-finger pan, measured in screen coordinates against mousePoint.
                centerPoint = new PointF(Convert.ToSingle(centerPoint.X - (mousePoint.X - e.Touches[0].ScreenX)),
                                        Convert.ToSingle(centerPoint.Y - (mousePoint.Y - e.Touches[0].ScreenY)));
                CenterPointCorrection();
                mousePoint = new PointF(Convert.ToSingle(e.Touches[0].ScreenX), Convert.ToSingle(e.Touches[0].ScreenY));
                await InvokeAsync(() => StateHasChanged());
            }
        }

    }

    /// <summary>
    /// Midpoint of two points; for example, (0, 0) and (10, 20) give (5, 10).
    /// </summary>
    private PointF CenterPoint(PointF pointA, PointF pointB) {
      return new PointF((pointA.X + pointB.X) / 2, (pointA.Y + pointB.Y) / 2);
    }

    /// <summary>
    /// The floorplan's events may be raised outside the render dispatcher, so the render request
    /// goes through InvokeAsync.
    /// </summary>
    private void Floorplan_NodesChanged(object sender, EventArgs e)
    {
        InvokeAsync(() => StateHasChanged());
    }

    private void Floorplan_GroupsChanged(object sender, EventArgs e)
    {
        InvokeAsync(() => StateHasChanged());
    }

    /// <summary>
    /// Runs for each resize notification. The height is collapsed to zero and rendered first, so
    /// the wrapper's old inline height doesn't affect the measurement. Then the wrapper is
    /// measured, the image refitted and the new layout rendered.
    /// </summary>
    private async Task Browser_OnResize()
    {
        canvasSize = new Size(0, 0);
        await InvokeAsync(() => StateHasChanged());
        var canvasSizeArray = await jsRuntime.InvokeAsync<int[]>("getCanvasSize", "canvasWrapper");
        canvasSize = new Size(canvasSizeArray[0], canvasSizeArray[1]);
        FitPlanToView();

        await InvokeAsync(() => StateHasChanged());
    }

    /// <summary>
    /// Undoes what OnInitialized and OnParametersSet registered: the script resize hook, the .NET
    /// reference, the resize handler, and the floorplan event handlers on whichever floorplan
    /// currently holds them.
    /// </summary>
    void IDisposable.Dispose()
    {
        // Uses the reference before the next line disposes it; this script call isn't awaited.
        jsRuntime.InvokeVoidAsync("RemoveResizeEvent", resizeReference);
        resizeReference.Dispose();

        browserResizeService.OnResize -= Browser_OnResize;
        if (subscribedFloorplan != null)
        {
            subscribedFloorplan.NodesChanged -= Floorplan_NodesChanged;
            subscribedFloorplan.GroupsChanged -= Floorplan_GroupsChanged;
        }
    }

  }
}
