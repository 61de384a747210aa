/*
 * A Blazor component that lets the user pick one of the control panel's floorplans from a
 * drop-down, shows it through FloorplanComponent, and offers a slide-in side panel to add, edit or
 * delete floorplans, lock or unlock placement, and show or hide labels. The add and edit dialogs
 * share the fields modalAddName, modalAddFileName, modalAddDesc and fileName. An upload is written
 * to folderFiles under a new GUID name, and InitializeFile later copies it into the web root's
 * plans folder. ControlPanel stores the list: the component calls AddFloorplan, SaveFloorplan and
 * RemoveFloorplan, and handles FloorplanAdded and FloorplanRemoved to move the selection. Those
 * handlers are attached in OnInitialized and detached in Dispose.
 */
using Rentador.Core;
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace Rentador.Components
{
    /// <summary>
    /// Implements IDisposable so the framework calls Dispose when the component is removed, which
    /// detaches its handlers from the ControlPanel events.
    /// </summary>
    public class PanelFloorplans : ComponentBase, IDisposable
    {
        /// <summary>
        /// Used only for WebRootPath, to locate the folder that holds the served copies of
        /// floorplan images.
        /// </summary>
        [Inject]
        private IHostingEnvironment environment { get; set; }
        /// <summary>
        /// Supplies the Floorplans list, the startup setting and the add and remove events.
        /// Editovat and EditFloorplan change a Floorplan object from this list in place before
        /// asking it to save.
        /// </summary>
        [Inject]
        private ControlPanel controlPanel { get; set; }


        private ElementReference menuFloorplan;
        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private string pathApp;
        /// <summary>
        /// Holds uploaded images. It is "data/files" under the parent of the executable's folder,
        /// so an executable in /app/bin gives /app/data/files.
        /// </summary>
        private string folderFiles;
        /// <summary>
        /// Holds the copies served to the browser, under the web root's data/plans. OnInitialized
        /// creates it when missing.
        /// </summary>
        private string folderWebPlans;
        /// <summary>
        /// These three are filled by AddComponentReferenceCapture while rendering. They stay null
        /// until the first render, so Show and Hide only work after it.
        /// </summary>
        private Modal modalAddFloorplan;
        private Modal modalEditFloorplan;
        private Modal modalDeleteFloorplan;

        /// <summary>
        /// The add and edit dialogs both show this field, so whatever Modal_ShowAdd or
        /// Modal_ShowEdit puts here appears in whichever dialog is opened.
        /// </summary>
        private string modalAddName;
        private string modalAddFileName;
        private string modalAddDesc;
        /// <summary>
        /// The GUID-based name of the image on disk in folderFiles. modalAddFileName only holds the
        /// name shown in the file picker.
        /// </summary>
        private string fileName;

        /// <summary>
        /// Horizontal offset of the side panel in pixels: -250 keeps it off-screen and 0 shows it.
        /// </summary>
        int right = -250;
        private bool showLabels;
        private bool editMode;
        /// <summary>
        /// Becomes true on the first touchstart and is never reset. From then on ShowPanel and
        /// HidePanel do nothing, and only TogglePanel moves the panel.
        /// </summary>
        private bool touch;

        /// <summary>
        /// Id of the floorplan currently shown, or 0 when the list was empty at the time it was
        /// chosen.
        /// </summary>
        int selectedValue;

        /// <summary>
        /// Passed through unchanged to FloorplanComponent on every render.
        /// </summary>
        [Parameter]
        public bool ShowGroups { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals so the renderer can match frames between renders.
        /// The helper methods wrap their output in OpenRegion, so their own numbering can restart
        /// at 0 without clashing with numbers used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Select<int>>(0);
            builder.AddAttribute(1, "SelectedValue", selectedValue);
            builder.AddAttribute(2, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, Floorplans_SelectedChanged));
            builder.AddAttribute(3, "Margin", Margin.Is3);
            builder.AddAttribute(4, "style", "width:15rem;");
            // The items are rebuilt from controlPanel.Floorplans on every render, so additions and
            // removals show up after the next StateHasChanged.
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var floorplan in controlPanel.Floorplans)
                {
                    items.OpenComponent<SelectItem<int>>(6);
                    items.AddAttribute(7, "Value", floorplan.Id);
                    items.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, floorplan.Name)));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<FloorplanComponent>(10);
            // GetFloorplan returns null when no floorplan has the selected Id, for example when
            // selectedValue is 0. In that case FloorplanComponent receives null.
            builder.AddAttribute(11, "FloorplanObject", GetFloorplan(selectedValue));
            builder.AddAttribute(12, "EditMode", editMode);
            builder.AddAttribute(13, "ShowGroups", ShowGroups);
            builder.AddAttribute(14, "ShowLabel", showLabels);
            // Passed as a plain Action rather than an EventCallback, so Floorplan_ItemAdded
            // requests its own re-render.
            builder.AddAttribute(15, "ItemAdded", (Action)Floorplan_ItemAdded);
            builder.CloseComponent();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "floorplan-right-panel-toggle");
            // Puts the toggle at the panel's left edge. Hidden (right = -250) gives right:0px, and
            // shown (right = 0) gives right:250px.
            builder.AddAttribute(18, "style", "right:" + (right + 250) + "px;z-index:1000;");
            // A mouse press only opens the panel, while a touch flips it open or closed.
            builder.AddAttribute(19, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPanel));
            builder.AddAttribute(20, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, TogglePanel));
            builder.AddMarkupContent(21, "<i class=\"fas fa-tools\"></i>");
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "floorplan-right-panel");
            builder.AddAttribute(24, "style", "right: " + right + "px;z-index:1000;");
            // Leaving the panel with the mouse hides it, unless a touch has already been seen.
            builder.AddAttribute(25, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HidePanel));
            RenderPanelButton(builder, 26, "Přidat rozložení", Modal_ShowAdd);
            RenderPanelButton(builder, 27, "Upravit rozložení", Modal_ShowEdit);
            RenderPanelButton(builder, 28, "Smazat rozložení", () => { modalDeleteFloorplan.Show(); });
            builder.OpenComponent<Divider>(29);
            builder.AddAttribute(30, "Margin", Margin.Is0);
            builder.CloseComponent();
            // The label follows editMode, and clicking it runs Editovat, which saves the floorplan
            // when placement is locked again.
            RenderPanelButton(builder, 31, editMode ? "Uzamknout rozmístění" : "Upravit rozmístění", Editovat);
            builder.OpenComponent<Divider>(32);
            builder.AddAttribute(33, "Margin", Margin.Is0);
            builder.CloseComponent();
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "right-panel-check");
            builder.OpenComponent<Check<bool>>(36);
            builder.AddAttribute(37, "Margin", Margin.Is2);
            // Both this handler and CheckedChanged below write showLabels. This one also requests
            // a render so FloorplanComponent gets the new ShowLabel value.
            builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, value =>
            {
                showLabels = (bool)value.Value;
                StateHasChanged();
            }));
            builder.AddAttribute(39, "Checked", showLabels);
            builder.AddAttribute(40, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => { showLabels = value; }));
            builder.AddAttribute(41, "CheckedExpression", (Expression<Func<bool>>)(() => showLabels));
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(label => label.AddContent(43, "Zobrazit popisky")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // The add dialog's cancel runs CancelFloorplan, which deletes an uploaded file. The
            // edit dialog's cancel only hides the dialog and leaves the file in place.
            RenderFloorplanModal(builder, 44, "Přidání rozložení", "Vytvořit rozložení", AddFloorplan, CancelFloorplan, modal => modalAddFloorplan = modal);
            RenderFloorplanModal(builder, 45, "Úprava rozložení", "Upravit rozložení", EditFloorplan, () => { modalEditFloorplan.Hide(); }, modal => modalEditFloorplan = modal);
            RenderDeleteModal(builder, 46);
        }

        /// <summary>
        /// Renders one clickable row of the side panel. Each call gets its own region sequence
        /// number so the rows diff independently.
        /// </summary>
        void RenderPanelButton(RenderTreeBuilder builder, int sequence, string text, Action onClick)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "floorplan-right-panel-btn");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddContent(3, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds the add or edit dialog. Only the title, the confirm button's text and action, the
        /// cancel action and where the Modal reference is stored differ between the two. The body
        /// always binds to the shared modalAdd* fields and fileName.
        /// </summary>
        void RenderFloorplanModal(RenderTreeBuilder builder, int sequence, string title, string confirmText, Action confirm, Action cancel, Action<Modal> capture)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "Style", "color:black;");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(3);
                modal.CloseComponent();
                modal.OpenComponent<ModalContent>(4);
                modal.AddAttribute(5, "IsCentered", true);
                modal.AddAttribute(6, "Size", ModalSize.ExtraLarge);
                modal.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(8);
                    content.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(10);
                        header.AddAttribute(11, "Style", "color: black");
                        header.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, title)));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();

                    content.OpenComponent<ModalBody>(14);
                    content.AddAttribute(15, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<Field>(16);
                        body.AddAttribute(17, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<FieldLabel>(18);
                            field.AddAttribute(19, "ChildContent", (RenderFragment)(label => label.AddContent(20, "Název rozložení")));
                            field.CloseComponent();
                            field.OpenComponent<TextEdit>(21);
                            // Two-way binding: typing updates modalAddName, which AddFloorplan or
                            // EditFloorplan then reads as the floorplan's name.
                            field.AddAttribute(22, "Text", modalAddName);
                            field.AddAttribute(23, "TextChanged", EventCallback.Factory.Create<string>(this, value => { modalAddName = value; }));
                            field.AddAttribute(24, "TextExpression", (Expression<Func<string>>)(() => modalAddName));
                            field.CloseComponent();
                        }));
                        body.CloseComponent();

                        body.OpenComponent<Field>(25);
                        body.AddAttribute(26, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<FieldLabel>(27);
                            field.AddAttribute(28, "ChildContent", (RenderFragment)(label => label.AddContent(29, "Soubor")));
                            field.CloseComponent();
                            field.OpenComponent<FileEdit>(30);
                            // Only JPEG and PNG files are offered, which matches the extension
                            // logic in File_Changed.
                            field.AddAttribute(31, "Filter", ".jpg, .png");
                            // Started only sets a status line. Changed reads the data, stores it
                            // on disk and sets fileName.
                            field.AddAttribute(32, "Changed", EventCallback.Factory.Create<FileChangedEventArgs>(this, File_Changed));
                            field.AddAttribute(33, "Started", EventCallback.Factory.Create<FileStartedEventArgs>(this, File_Started));
                            field.AddAttribute(34, "Text", modalAddFileName);
                            field.AddAttribute(35, "TextChanged", EventCallback.Factory.Create<string>(this, value => { modalAddFileName = value; }));
                            field.CloseComponent();
                        }));
                        body.CloseComponent();

                        body.OpenComponent<Field>(36);
                        body.AddAttribute(37, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<Text>(38);
                            // Shows modalAddDesc as a status line: an upload's progress or result,
                            // an error message, or for editing whether the floorplan already has a
                            // file.
                            field.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, modalAddDesc)));
                            field.CloseComponent();
                        }));
                        body.CloseComponent();
                    }));
                    content.CloseComponent();

                    content.OpenComponent<ModalFooter>(41);
                    content.AddAttribute(42, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(43);
                        footer.AddAttribute(44, "Color", Color.Success);
                        // Creating the callback with this as receiver makes Blazor re-render this
                        // component after the action runs.
                        footer.AddAttribute(45, "Clicked", EventCallback.Factory.Create(this, confirm));
                        footer.AddAttribute(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, confirmText)));
                        footer.CloseComponent();
                        footer.OpenComponent<Button>(48);
                        footer.AddAttribute(49, "Color", Color.Secondary);
                        footer.AddAttribute(50, "Clicked", EventCallback.Factory.Create(this, cancel));
                        footer.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // Hands the rendered Modal instance to the caller, which stores it in
            // modalAddFloorplan or modalEditFloorplan.
            builder.AddComponentReferenceCapture(53, component => capture((Modal)component));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds the confirmation dialog for deletion. Its danger button runs DeleteFloorplan on
        /// the currently selected floorplan.
        /// </summary>
        void RenderDeleteModal(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Modal>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalBackdrop>(2);
                modal.CloseComponent();
                modal.OpenComponent<ModalContent>(3);
                modal.AddAttribute(4, "IsCentered", true);
                modal.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(6);
                    content.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(8);
                        header.AddAttribute(9, "Style", "color:red;");
                        header.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Odstranění rozložení")));
                        header.CloseComponent();
                    }));
                    content.CloseComponent();

                    content.OpenComponent<ModalBody>(12);
                    content.AddAttribute(13, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<Text>(14);
                        body.AddAttribute(15, "Color", TextColor.Danger);
                        body.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, "Opravdu chcete odstranit toto rozložení?")));
                        body.CloseComponent();
                    }));
                    content.CloseComponent();

                    content.OpenComponent<ModalFooter>(18);
                    content.AddAttribute(19, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(20);
                        footer.AddAttribute(21, "Color", Color.Danger);
                        footer.AddAttribute(22, "Clicked", EventCallback.Factory.Create(this, DeleteFloorplan));
                        footer.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, "Odstranit")));
                        footer.CloseComponent();
                        footer.OpenComponent<Button>(25);
                        footer.AddAttribute(26, "Color", Color.Secondary);
                        footer.AddAttribute(27, "Clicked", EventCallback.Factory.Create(this, () => { modalDeleteFloorplan.Hide(); }));
                        footer.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Storno")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(30, component => modalDeleteFloorplan = (Modal)component);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Resolves the storage folders, chooses the floorplan to show first and attaches to the
        /// control panel's events.
        /// </summary>
        protected override void OnInitialized()
        {
            // The folder of the running executable, the base from which folderFiles is derived.
            pathApp = Path.GetDirectoryName
              (System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            folderFiles = Path.Combine(Directory.GetParent(pathApp).FullName, "data/files");
            folderWebPlans = Path.Combine(environment.WebRootPath, @"data/plans");
            // Directory for files on the plans.
            if (!Directory.Exists(folderWebPlans))
            {
                Directory.CreateDirectory(folderWebPlans);
            }

            // StartupObj must be empty or a numeric Id because it goes through int.Parse. For
            // example, "3" selects Id 3, an empty value selects the first floorplan's Id, and an
            // empty list gives 0. An Id that is not in the list shows no floorplan.
            selectedValue = controlPanel.Floorplans.Count > 0
            ? (controlPanel.Settings.StartupObj != "" ? int.Parse(controlPanel.Settings.StartupObj) : controlPanel.Floorplans.First().Id)
            : 0;
            // Dispose detaches these same handlers.
            controlPanel.FloorplanAdded += ControlPanel_FloorplanAdded;
            controlPanel.FloorplanRemoved += ControlPanel_FloorplanRemoved;
        }

        /// <summary>
        /// Requests a render whenever the parent supplies parameters, such as a new ShowGroups
        /// value.
        /// </summary>
        protected override void OnParametersSet()
        {
            StateHasChanged();
        }

        /// <summary>
        /// Opens the panel for mouse users. After a touch, the touch handler alone controls the
        /// panel.
        /// </summary>
        void ShowPanel()
        {
            if (!touch)
            {
                right = 0;
                StateHasChanged();
            }
        }
        void HidePanel()
        {
            if (!touch)
            {
                right = -250;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Sets touch first so the mouse handlers stop acting, then flips right between its only
        /// two values, -250 and 0.
        /// </summary>
        void TogglePanel()
        {
            touch = true;
            if (right == -250)
            {
                right = 0;                
            }
            else
            {
                right = -250;                
            }
            StateHasChanged();
        }

        /// <summary>
        /// Turning edit mode on saves nothing. Turning it off saves the selected floorplan through
        /// SaveFloorplan, so placement changes are stored when the layout is locked.
        /// </summary>
        void Editovat()
        {
            editMode = !editMode;

            if (editMode == false)
            {
                // uložit do souboru
                var floorplan = controlPanel.Floorplans.Find(f => f.Id == selectedValue);
                if (floorplan != null)
                {
                    controlPanel.SaveFloorplan(floorplan);
                }
            }

            StateHasChanged();
        }

        /// <summary>
        /// Clears the shared dialog fields so nothing from an earlier edit or upload appears in the
        /// add dialog.
        /// </summary>
        void Modal_ShowAdd()
        {
            fileName = "";
            modalAddFileName = "";
            modalAddName = "";
            modalAddDesc = "";
            modalAddFloorplan.Show();
        }
        void Modal_ShowEdit()
        {
            // With no floorplan selected there is nothing to edit, and the dialog stays closed.
            var floorplan = GetFloorplan(selectedValue);
            if (floorplan == null) return;

            // Starting fileName at the current file means confirming without a new upload keeps
            // the existing image.
            fileName = floorplan.File;
            modalAddFileName = floorplan.File;
            modalAddName = floorplan.Name;
            modalAddDesc = string.IsNullOrEmpty(floorplan.File) ? "Rozložení neobsahuje soubor podkladu." : "Rozložení obsahuje soubor " + floorplan.File;

            modalEditFloorplan.Show();
        }

        /// <summary>
        /// Builds the floorplan from the dialog's name and the uploaded fileName, which is empty
        /// when nothing was uploaded. If the control panel raises FloorplanAdded for it,
        /// ControlPanel_FloorplanAdded selects it and copies its image into the web folder.
        /// </summary>
        void AddFloorplan()
        {
            var floorplan = new Floorplan(modalAddName, "", fileName);

            controlPanel.AddFloorplan(floorplan);

            modalAddFloorplan.Hide();
        }

        /// <summary>
        /// Changes the selected floorplan in place, copies its image into the web folder when that
        /// copy is missing, and then saves it.
        /// </summary>
        void EditFloorplan()
        {
            var floorplan = GetFloorplan(selectedValue);
            floorplan.Name = modalAddName;
            floorplan.File = fileName;

            InitializeFile(floorplan);

            controlPanel.SaveFloorplan(GetFloorplan(selectedValue));

            modalEditFloorplan.Hide();
        }

        /// <summary>
        /// Deletes an image uploaded in the cancelled add dialog so it does not stay in folderFiles
        /// unreferenced, then clears fileName.
        /// </summary>
        void CancelFloorplan()
        {
            if (!string.IsNullOrEmpty(fileName) && File.Exists(Path.Combine(folderFiles, fileName)))
            {
                File.Delete(Path.Combine(folderFiles, fileName));
            }
            fileName = "";
            modalAddFloorplan.Hide();
        }

        /// <summary>
        /// Placing an item switches the panel to edit mode, so the side button then offers to lock
        /// placement. InvokeAsync routes the render through the component's dispatcher, because the
        /// child calls this as a plain Action.
        /// </summary>
        void Floorplan_ItemAdded()
        {
            editMode = true;

            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Shows which file is uploading before Changed delivers its data.
        /// </summary>
        void File_Started(FileStartedEventArgs e)
        {
            modalAddDesc = "Nahrávám soubor " + e.File.Name;

            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// For each file: read it into memory, delete the file previously uploaded into fileName,
        /// then write the new one under a GUID name. With several files each one replaces the last,
        /// so only the final file stays referenced. While editing, fileName starts as the
        /// floorplan's current file, so a new upload deletes that file from folderFiles.
        /// </summary>
        async void File_Changed(FileChangedEventArgs e)
        {
            try
            {
                foreach (var file in e.Files)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        await file.WriteToStreamAsync(stream);

                        // Rewinds the buffer after writing so CopyToAsync starts from the first
                        // byte.
                        stream.Seek(0, SeekOrigin.Begin);

                        if (!string.IsNullOrEmpty(fileName) && File.Exists(Path.Combine(folderFiles, fileName)))
                        {
                            File.Delete(Path.Combine(folderFiles, fileName));
                        }

                        // The extension comes from the MIME type: "image/jpeg" gives "jpg", and
                        // any other type gives its last three characters, so "image/png" gives
                        // "png".
                        fileName = Guid.NewGuid().ToString() + "." + (file.Type == "image/jpeg" ? "jpg" : file.Type.Substring(file.Type.Length - 3, 3));

                        using (FileStream newFile = File.Create(Path.Combine(folderFiles, fileName)))
                        {
                            await stream.CopyToAsync(newFile);

                            newFile.Close();
                        }

                        modalAddDesc = "Soubor " + file.Name + " úspěšně nahrán.";
                        modalAddFileName = file.Name;
                    }

                }
            }
            catch (Exception ex)
            {
                // Shows the exception text in the dialog's status line instead of letting it
                // escape the async void handler.
                modalAddDesc = ex.Message;
                await InvokeAsync(() => StateHasChanged());
            }
            finally
            {
                await InvokeAsync(() => StateHasChanged());
            }
        }


        /// <summary>
        /// Copies the floorplan's image from folderFiles to folderWebPlans only when it has a file
        /// name, the source exists and the web copy is missing. Names are GUID-based, so a copy
        /// that already exists is left as it is.
        /// </summary>
        void InitializeFile(Floorplan floorplan)
        {
            if (!string.IsNullOrEmpty(floorplan.File) && File.Exists(Path.Combine(folderFiles, floorplan.File)))
            {
                if (!File.Exists(Path.Combine(folderWebPlans, floorplan.File)))
                {
                    File.Copy(Path.Combine(folderFiles, floorplan.File), Path.Combine(folderWebPlans, floorplan.File),true);
                }
            }
        }

        /// <summary>
        /// Removes the selected floorplan if it is still in the list. Moving the selection
        /// afterwards is left to ControlPanel_FloorplanRemoved. The dialog closes either way.
        /// </summary>
        void DeleteFloorplan()
        {

            var floorplan = controlPanel.Floorplans.Find(f => f.Id == selectedValue);
            if (floorplan != null)
            {
                controlPanel.RemoveFloorplan(floorplan);
            }

            modalDeleteFloorplan.Hide();
        }

        /// <summary>
        /// The sender is the new Floorplan. It becomes the selection and its image is copied to the
        /// web folder, so the new plan is shown right away.
        /// </summary>
        void ControlPanel_FloorplanAdded(object sender, EventArgs e)
        {
            selectedValue = ((Floorplan)sender).Id;

            InitializeFile((Floorplan)sender);

            InvokeAsync(() => StateHasChanged());
        }

        void ControlPanel_FloorplanRemoved(object sender, EventArgs e)
        {
            // The deleted plan gives way to the first one left, as at the start.
            if (((Floorplan)sender).Id == selectedValue)
                selectedValue = controlPanel.Floorplans.Count > 0 ? controlPanel.Floorplans.First().Id : 0;

            // InvokeAsync routes the render through the component's dispatcher, since the event
            // comes from ControlPanel and not from the renderer.
            InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Returns null when no floorplan has the given Id, including for 0.
        /// </summary>
        Floorplan GetFloorplan(int id)
        {
            return controlPanel.Floorplans.Find(f => f.Id == id);
        }

        /// <summary>
        /// Called by the drop-down when the user picks a floorplan, and re-renders
        /// FloorplanComponent with the chosen one.
        /// </summary>
        void Floorplans_SelectedChanged(int value)
        {
            selectedValue = value;
            StateHasChanged();
        }

        /// <summary>
        /// Detaches both handlers so the ControlPanel stops calling into this component after it is
        /// removed.
        /// </summary>
        void IDisposable.Dispose()
        {
            controlPanel.FloorplanAdded -= ControlPanel_FloorplanAdded;
            controlPanel.FloorplanRemoved -= ControlPanel_FloorplanRemoved;
        }
    }
}
