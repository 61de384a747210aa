using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rentador.Components
{
    public partial class GroupComponent : ComponentBase, IDisposable
    {
        [Inject] private Rentador.Core.ControlPanel controlPanel { get; set; }

        [Parameter]
        public Core.Group GroupObject { get; set; }

        /// <summary>
        /// Called with the group and its new visibility each time the panel opens or closes.
        /// </summary>
        [Parameter]
        public Action<Core.Group, bool> OnShow { get; set; }

        private bool test;

        private bool visibility;
        /// <summary>
        /// Visibility of group compotent
        /// </summary>
        [Parameter]
        public bool Visibility
        {
            get { return visibility; }
            set
            {
                if(visibility != value)
                {
                    visibility = value;
                    // OnShow fires only on a real change, so setting the same value from the
                    // parent does not call the callback again.
                    OnShow?.Invoke(GroupObject, visibility);
                }
            }
        }

        private Blazorise.Modal modalAddNode;
        private Blazorise.DataGrid.DataGrid<Core.NodeSelect> datagridAddNode;
        private Blazorise.Modal modalDeleteGroup;

        private Blazorise.Modal modalRemoveNode;

        private Blazorise.Modal modalCaliberLux;

        private Blazorise.Modal modalHysteresis;

        private string modalCaption = "";

        private bool needSave = false;
        private bool nameToSave = false;
        private bool descriptionToSave = false;
        private int scada;
        private string name;
        private string description;
        private int value;
        private int hysteresisMin;
        private int hysteresisMax;

        private List<Core.NodeSelect> allNodes;
        private List<Core.NodeSelect> filteredAddNodes;
        private List<Core.NodeSelect> filteredRemoveNodes;

        /// <summary>
        /// Initialize class
        /// </summary>
        protected override void OnInitialized()
        {
            allNodes = new List<Core.NodeSelect>();
            filteredAddNodes = new List<Core.NodeSelect>();
            filteredRemoveNodes = new List<Core.NodeSelect>();
            // The slider's minimum is 10, so a stored value below 10 (for example 0 while off) is
            // shown as 10 rather than falling outside the slider range.
            value = Math.Max(GroupObject.Value, 10);

            // Every handler subscribed here is removed again in Dispose, so any new subscription
            // needs a matching removal there.
            GroupObject.NameChanged += Group_NameChanged;
            GroupObject.DescriptionChanged += Group_DescriptionChanged;
            GroupObject.PowerChanged += Group_PowerChanged;
            GroupObject.ValueChanged += Group_ValueChanged;
            GroupObject.NodesChanged += Group_NodesChanged;
            GroupObject.AutoChanged += Group_AutoChanged;
            GroupObject.ScadaAddressChanged += Group_ScadaAddressChanged;
            GroupObject.ActualAutoValueChanged += Group_ActualAutoValueChanged;
            GroupObject.HysteresisBoundsChanged += Group_HysteresisBoundsChanged;

            GroupObject.RegulationPerformedChanges += Group_RegulationPerformedChanges;

            nameToSave = false;
            descriptionToSave = false;
            name = GroupObject.Name;
            description = GroupObject.Description;
            hysteresisMin = GroupObject.HysteresisMin;
            hysteresisMax = GroupObject.HysteresisMax;
            scada = GroupObject.ScadaAddress;
        }

        private void ShowHysteresisModal()
        {
            // Reloads the bounds from the group each time the dialog opens, so edits left from a
            // cancelled dialog are discarded.
            hysteresisMin = GroupObject.HysteresisMin;
            hysteresisMax = GroupObject.HysteresisMax;
            modalHysteresis.Show();
        }

        private void HysteresisSave()
        {
            GroupObject.HysteresisMin = hysteresisMin;
            // The lower bound sets a minimum for the upper bound. The upper bound is raised to
            // GetAutoHysteresisMax(hysteresisMin) again here, so a typed value below that minimum
            // is never saved.
            GroupObject.HysteresisMax = Math.Max(hysteresisMax, GroupObject.GetAutoHysteresisMax(hysteresisMin));
            controlPanel.SaveGroup(GroupObject);
            modalHysteresis.Hide();
        }

        // Hromadné označení/odznačení vyfiltrovaných prvků v okně přidání
        private void CheckAddFiltered(bool value)
        {
            // The filtered list comes from the grid's FilteredDataChanged, so the header checkbox
            // changes only the rows that match the current filter.
            foreach (var node in filteredAddNodes)
                node.IsSelected = value;
            StateHasChanged();
        }

        // Hromadné označení/odznačení vyfiltrovaných prvků v okně odebrání
        private void CheckRemoveFiltered(bool value)
        {
            foreach (var node in filteredRemoveNodes)
                node.IsSelected = value;
            StateHasChanged();
        }

        // Změna automatického režimu
        private void AutoChanged(bool value)
        {
            // Turning auto on sets the intensity to 50 and saves through SetPowerGroup with ON.
            // Turning it off only stores Auto = 0 and leaves the power state and intensity as they
            // are.
            if (value)
            {
                GroupObject.Auto = 1;
                GroupObject.Value = 50;
                controlPanel.SetPowerGroup(GroupObject, Core.PowerState.ON);
            }
            else
            {
                GroupObject.Auto = 0;
                controlPanel.SaveGroup(GroupObject);
            }
            StateHasChanged();
        }

        // Otevření modálního okna pro přidání prvku do skupiny
        private void ModalAddShow()
        {
            allNodes.Clear();
            filteredAddNodes.Clear();

            modalCaption = "Přidání prvku";

            foreach (var gateway in controlPanel.Gateways)
            {
                foreach (var node in gateway.Nodes)
                {
                    // Offers only nodes from all gateways that are not yet in the group. Luxmeters
                    // are excluded because they have their own add dialog.
                    if (GroupObject.Nodes.FindIndex(n => n.Id == node.Id) < 0 && node.Type != Core.NodeType.Ralrorex_Luxmeter)
                        allNodes.Add(new Core.NodeSelect(node) { IsSelected = false });
                }
            }

            modalAddNode.Show();
        }

        // Otevření modálního okna pro odebrání prvku ze skupiny
        private void ModalRemoveShow()
        {
            allNodes.Clear();
            filteredRemoveNodes.Clear();

            modalCaption = "Odebrání prvku";

            // Luxmeters are left out here and removed only through the luxmeter dialog.
            foreach (var node in GroupObject.Nodes.FindAll(n => n.Type != Core.NodeType.Ralrorex_Luxmeter))
                allNodes.Add(new Core.NodeSelect(node) { IsSelected = false });

            modalRemoveNode.Show();
        }

        // Otevření modálního okna pro přidání Luxmetrů do skupiny
        private void ModalAddLuxShow()
        {
            allNodes.Clear();
            filteredAddNodes.Clear();

            modalCaption = "Přidání luxmetru";

            foreach (var gateway in controlPanel.Gateways)
            {
                foreach (var node in gateway.Nodes)
                {
                    // Only luxmeters with both calibration bounds set (each above -1) can be
                    // added, so uncalibrated meters never reach automatic regulation.
                    if (GroupObject.Nodes.FindIndex(n => n.Id == node.Id) < 0 && node.Type == Core.NodeType.Ralrorex_Luxmeter
                        && node.CalibratedMin > -1 && node.CalibratedMax > -1)
                        allNodes.Add(new Core.NodeSelect(node));
                }
            }
            modalAddNode.Show();
        }
        // Otevření modálního okna pro odebrání luxmetrů ze skupiny
        private void ModalRemoveLuxShow()
        {
            allNodes.Clear();
            filteredRemoveNodes.Clear();
            modalCaption = "Odebrání luxmetru";
            foreach (var node in GroupObject.Nodes.FindAll(n => n.Type == Core.NodeType.Ralrorex_Luxmeter))
            {
                allNodes.Add(new Core.NodeSelect(node));
            }
            modalRemoveNode.Show();
        }

        // Událost v poli proměnné názvu (skupiny) je provedena změna 
        private void NameChanged()
        {
            nameToSave = name != GroupObject.Name;
            // needSave checks every editable field, so the Save and Cancel buttons stay visible
            // while any field differs from the group. nameToSave tracks the name alone.
            needSave = name != GroupObject.Name || description != GroupObject.Description || hysteresisMin != GroupObject.HysteresisMin || hysteresisMax != GroupObject.HysteresisMax || scada != GroupObject.ScadaAddress;
            StateHasChanged();
        }

        // Událost v poli proměnné adresa registru (skupiny) je provedena změna 
        private void ScadaChanged()
        {
            needSave = name != GroupObject.Name || description != GroupObject.Description || hysteresisMin != GroupObject.HysteresisMin || hysteresisMax != GroupObject.HysteresisMax || scada != GroupObject.ScadaAddress;
            StateHasChanged();
        }

        // Událost změny hodnoty - propojení.
        private void ValueChanged(int value)
        {
            // Only the local value follows the drag. The group is updated and saved in
            // OnValueChanged on mouse up, so a drag causes one save instead of one per step.
            this.value = value;
        }

        // Událost po ukončení posouvání hodnoty u intezity skupiny
        private void OnValueChanged()
        {
            // The slider steps by 10 within 10 to 100, so the saved intensity is one of those
            // steps.
            GroupObject.Value = value;
            controlPanel.SaveGroup(GroupObject);
        }

        // Událost v poli proměnné popisku (skupiny) je provedena změna 
        private void DescriptionChanged()
        {
            descriptionToSave = description != GroupObject.Description;
            needSave = name != GroupObject.Name || description != GroupObject.Description || hysteresisMin != GroupObject.HysteresisMin || hysteresisMax != GroupObject.HysteresisMax || scada != GroupObject.ScadaAddress;
            StateHasChanged();
        }

        // Událost změny proměnné intenzity u auto skupin 
        private void AutoLuxValueChanged()
        {
            needSave = name != GroupObject.Name || description != GroupObject.Description || hysteresisMin != GroupObject.HysteresisMin || hysteresisMax != GroupObject.HysteresisMax || scada != GroupObject.ScadaAddress;
            StateHasChanged();
        }

        // Uložení proměnných (skupiny) do databáze
        private void Save()
        {
            // Hysteresis is written here as it is held, without the upper bound adjustment that
            // HysteresisSave applies.
            needSave = false;
            GroupObject.Name = name;
            GroupObject.Description = description;
            GroupObject.HysteresisMin = hysteresisMin;
            GroupObject.HysteresisMax = hysteresisMax;
            GroupObject.ScadaAddress = scada;
            controlPanel.SaveGroup(GroupObject);
            StateHasChanged();
        }

        // Zahození provedené změny proměnné pro skupinu
        private void Cancel()
        {
            // Restores every buffered field from the group, so the page shows the stored state
            // again.
            needSave = false;
            name = GroupObject.Name;
            description = GroupObject.Description;
            hysteresisMin = GroupObject.HysteresisMin;
            hysteresisMax = GroupObject.HysteresisMax;
            scada = GroupObject.ScadaAddress;
            StateHasChanged();
        }

        // Zahození provedené změny názvu skupiny
        private void NameCancel()
        {
            nameToSave = false;
            name = GroupObject.Name;
            StateHasChanged();
        }

        // Zahození provedené změny popisku skupiny
        private void DescriptionCancel()
        {
            descriptionToSave = false;
            description = GroupObject.Description;
            StateHasChanged();
        }

        // Uložení proměnné názvu skupiny do databáze
        private void NameSave()
        {
            nameToSave = false;
            GroupObject.Name = name;
            controlPanel.SaveGroup(GroupObject);
        }

        // Uložení proměnné popisku skupiny do databáze
        private void DescriptionSave()
        {
            descriptionToSave = false;
            GroupObject.Description = description;
            controlPanel.SaveGroup(GroupObject);
        }

        // Přidání vybraných prvků do skupiny
        private void AddNode()
        {
            // Selection is read from allNodes, not from the filtered list, so rows checked earlier
            // and then hidden by a filter are still added.
            foreach (var node in allNodes.FindAll(n => n.IsSelected))
                controlPanel.AddToGroup(GroupObject, node.Node);
            modalAddNode.Hide();
        }

        // Odebrání vybraných prvků ze skupiny
        private void RemoveNode()
        {
            // Same rule as adding: every checked row counts, whether the filter currently shows it
            // or not.
            foreach (var node in allNodes.FindAll(n => n.IsSelected))
                controlPanel.RemoveFromGroup(GroupObject, node.Node);
            modalRemoveNode.Hide();
        }

        // Ovládaní zařízení ve skupině pomocí tlačítek - Zapnutí/Vypnutí 
        private void SetPowerGroup(Core.PowerState power)
        {
            controlPanel.SetPowerGroup(GroupObject, power);
        }

        // Odstranění skupiny z databáze
        private void DeleteGroup()
        {
            controlPanel.RemoveGroup(GroupObject);
        }

        #region Event methods

        // Event vyvolaný ve třídě skupiny pokud je změněn název
        // Nastavení proměnných pro změnu názvu skupiny
        private void Group_NameChanged(object sender, EventArgs e)
        {
            // The sender is the group that raised the event. Its name replaces any unsaved text in
            // the field.
            Core.Group send = (Core.Group)sender;
            nameToSave = false;
            name = send.Name;
            // These events can be raised outside the component's render context, so re-rendering
            // goes through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }

        // Event vyvolaný ve třídě skupiny pokud je změněn popisek
        // Nastavení proměnných pro změnu popisku skupiny
        private void Group_DescriptionChanged(object sender, EventArgs e)
        {
            Core.Group send = (Core.Group)sender;
            descriptionToSave = false;
            description = send.Description;
            InvokeAsync(StateHasChanged);
        }

        // Event vyvolaný ve třídě skupiny pokud je ovládáno z tlačítek zařízeni ve skupině
        private void Group_PowerChanged(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        // Event vyvolaný ve třídě skupiny pokud je změněna intenzita
        private void Group_ValueChanged(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        // Vytvořen u group component a automaticky je aktualizovaná proměnná jasu regulace skupiny
        private void Group_RegulationPerformedChanges(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        // Event vyvolaný ve třídě skupiny pokud se upraví prvky v dané skupině
        private void Group_NodesChanged(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        // Event vyvolaný ve třídě skupiny pokud je změněn model skupiny ot uživatelského na automatický a naopak
        private void Group_AutoChanged(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        // Event vyvolaný ve třídě skupiny pokud je upravená adresa registru ve skupině
        private void Group_ScadaAddressChanged(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        // Event vyvolaný ve třídě skupiny pokud je upraven jas skupiny u skupin automatických
        private void Group_ActualAutoValueChanged(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        // Event vyvolaný ve třídě skupiny pokud je nastavený hranice hyterzer
        private void Group_HysteresisBoundsChanged(object sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }
        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Removes the handlers so the group, which outlives this component, holds no references to
        /// it after disposal.
        /// </summary>
        void IDisposable.Dispose()
        {
            GroupObject.NameChanged -= Group_NameChanged;
            GroupObject.DescriptionChanged -= Group_DescriptionChanged;
            GroupObject.PowerChanged -= Group_PowerChanged;
            GroupObject.ValueChanged -= Group_ValueChanged;
            GroupObject.NodesChanged -= Group_NodesChanged;
            GroupObject.AutoChanged -= Group_AutoChanged;
            GroupObject.ScadaAddressChanged -= Group_ScadaAddressChanged;
            GroupObject.ActualAutoValueChanged -= Group_ActualAutoValueChanged;
            GroupObject.HysteresisBoundsChanged -= Group_HysteresisBoundsChanged;
            GroupObject.RegulationPerformedChanges -= Group_RegulationPerformedChanges;
        }
        #endregion
    }
}
