// Stand-in for Blazorise (not served here): the modal dialog, which renders its content only between Show() and Hide().
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise
{
    public class Modal : BaseComponent
    {
        private bool visible;

        public void Show()
        {
            visible = true;
            InvokeAsync(StateHasChanged);
        }

        public void Hide()
        {
            visible = false;
            InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            if (visible)
                Simple(b, "div", "modal show d-block");
        }
    }

    public class ModalBackdrop : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "modal-backdrop show");
    }

    public class ModalContent : BaseComponent
    {
        [Parameter] public ModalSize Size { get; set; }
        [Parameter] public bool IsCentered { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            // Only ModalSize.ExtraLarge adds a size class (modal-xl) in this stub; Blazorise also
            // gives its other sizes, such as Small and Large, their own classes.
            OpenRoot(b, "div", "modal-dialog", IsCentered ? "modal-dialog-centered" : null, Size == ModalSize.ExtraLarge ? "modal-xl" : null);
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "modal-content");
            b.AddContent(6, ChildContent);
            b.CloseElement();
            b.CloseElement();
        }
    }

    public class ModalHeader : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "modal-header");
    }

    public class ModalTitle : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "h5", "modal-title");
    }

    public class ModalBody : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "modal-body");
    }

    public class ModalFooter : BaseComponent
    {
        protected override void BuildRenderTree(RenderTreeBuilder b) => Simple(b, "div", "modal-footer");
    }
}
