// Browser helpers called from the components through JS interop.
function mySetCookie(name, value, days) {
    var expires = new Date(Date.now() + days * 24 * 60 * 60 * 1000);
    document.cookie = name + "=" + value + ";expires=" + expires.toUTCString() + ";path=/";
}

function myGetCookie(name) {
    var match = document.cookie.match(new RegExp("(^|;)\\s*" + name + "=([^;]*)"));
    return match ? match[2] : "";
}

// Width of the element and the height left for it below its top edge.
function getCanvasSize(id) {
    var rect = document.getElementById(id).getBoundingClientRect();
    return [Math.floor(rect.width), Math.floor(window.innerHeight - rect.top)];
}

// Position of the element in the viewport.
function getCanvasLocation(id) {
    var rect = document.getElementById(id).getBoundingClientRect();
    return [Math.floor(rect.left), Math.floor(rect.top)];
}

var resizeHelper = null;

function onBrowserResize() {
    if (resizeHelper) resizeHelper.invokeMethodAsync("OnBrowserResize");
}

function RegisterHelper(dotNetRef) {
    resizeHelper = dotNetRef;
    window.addEventListener("resize", onBrowserResize);
}

function RemoveResizeEvent(dotNetRef) {
    resizeHelper = null;
    window.removeEventListener("resize", onBrowserResize);
}

// Keeps the browser from scrolling or zooming the page while the plan is touched.
function StopTouch(id) {
    var element = document.getElementById(id);
    if (element) element.addEventListener("touchmove", function (e) { e.preventDefault(); }, { passive: false });
}
