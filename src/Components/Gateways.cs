/*
 * Shows the control panel's gateways as a list of child components, with a button that adds a new
 * default gateway, and keeps at most one gateway expanded, tracked in visibleGateway. Children
 * report show or hide through OnGatewayShow, while the control panel's added and removed events
 * set or clear the expanded gateway and post a short notification. Every state change asks for a
 * re-render through InvokeAsync, so the render runs on the component's dispatcher even when a
 * callback or event arrives from elsewhere. The handlers are attached in OnInitialized and
 * detached in Dispose, so a disposed component stops receiving them.
 */
using System;
using Microsoft.AspNetCore.Components;
using Rentador.Data;
using System.Net;
using Rentador.Core;
using System.Timers;
using Blazorise;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using JBlazor;
using Microsoft.AspNetCore.Http;

namespace Rentador.Components
{
	public class Gateways : ComponentBase, IDisposable
	{
		[Inject]
		private DbManager dbManager { get; set; }
		[Inject]
		private ControlPanel controlPanel { get; set; }
		[Inject]
		private NotificationState notificationState { get; set; }

		/// <summary>
		/// Gateway whose details are currently shown
		/// </summary>
		private Gateway visibleGateway;

		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			__builder.OpenComponent<Heading>(0);
			__builder.AddAttribute(1, "Size", HeadingSize.Is3);
			__builder.AddAttribute(2, "Margin", Margin.Is4.FromRight.Is4.FromLeft.Is4.FromTop.Is2.FromBottom);
			__builder.AddAttribute(3, "Float", Float.Left);
			__builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
			{
				__builder2.AddMarkupContent(5, "\r\n Brány\r\n");
			}
			));
			__builder.CloseComponent();
			__builder.AddMarkupContent(6, "\r\n");
			__builder.OpenComponent<Button>(7);
			__builder.AddAttribute(8, "Style", "margin-right:70px;");
			__builder.AddAttribute(9, "Color", Color.Success);
			__builder.AddAttribute(10, "Margin", Margin.Is4.FromLeft.Is4.FromTop.Is2.FromBottom);
			__builder.AddAttribute(11, "Padding", Padding.Is4.FromLeft.Is4.FromRight);
			__builder.AddAttribute(12, "Float", Float.Right);
			__builder.AddAttribute(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddGateway));
			__builder.AddAttribute(14, "ChildContent", (RenderFragment)((__builder2) =>
			{
				__builder2.AddMarkupContent(15, "Přidat novou bránu");
			}
			));
			__builder.CloseComponent();
			__builder.AddMarkupContent(16, "\r\n<div style=\"clear:both;\"></div>");
			// With no gateways, a placeholder heading is shown instead of the list.
			if (controlPanel.Gateways.Count == 0)
			{
				__builder.OpenComponent<Heading>(17);
				__builder.AddAttribute(18, "Size", HeadingSize.Is2);
				__builder.AddAttribute(19, "Margin", Margin.Is4);
				__builder.AddAttribute(20, "Alignment", TextAlignment.Center);
				__builder.AddAttribute(21, "ChildContent", (RenderFragment)((__builder2) =>
				{
					__builder2.AddMarkupContent(22, "\r\n  ŽÁDNÉ BRÁNY\r\n ");
				}
				));
				__builder.CloseComponent();
			}
			else
			{
				foreach (Gateway gateway in controlPanel.Gateways)
				{
				__builder.OpenComponent<GatewayComponent>(23);
				// Keying by the gateway object ties each child instance to its own gateway, so
				// adding or removing one does not reuse another child's state by position.
				__builder.SetKey(gateway);
				__builder.AddAttribute(24, "GatewayObject", gateway);
				__builder.AddAttribute(25, "OnShow", (Action<Gateway, bool>)(OnGatewayShow));
				// Visibility is worked out at render time, so expanding one gateway collapses the
				// one shown before without any extra call.
				__builder.AddAttribute(26, "Visibility", GetVisibility(gateway));
				__builder.CloseComponent();
				}
			}
		}

		protected override void OnInitialized()
		{
			controlPanel.GatewayAdded += ControlPanel_GatewayAdded;
			controlPanel.GatewayRemoved += ControlPanel_GatewayRemoved;
		}

		/// <summary>
		/// Example: A is shown and B reports visible, so B becomes visibleGateway and A renders
		/// collapsed. If A then reports hidden, its Id does not match B's, so B stays shown.
		/// </summary>
		private void OnGatewayShow(Gateway gateway, bool visible)
		{
			if (visible)
			{
				visibleGateway = gateway;
			}
			else if (visibleGateway != null && visibleGateway.Id == gateway.Id)
			{
				visibleGateway = null;
			}
			this.InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}

		private void ControlPanel_GatewayAdded(object sender, EventArgs e)
		{
			// The sender is the added gateway itself, not the control panel; a sender of any other
			// type makes this cast throw.
			Gateway gateway = (Gateway)sender;
			// The newly added gateway is expanded at once.
			visibleGateway = gateway;
			notificationState.AddNotification("Brána přidána", NotificationStyle.Default, 2000);

			this.InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}

		private void ControlPanel_GatewayRemoved(object sender, EventArgs e)
		{
			Gateway gateway = (Gateway)sender;
			notificationState.AddNotification("Brána '" + gateway.Name + "' smazána", NotificationStyle.Default, 2000);
			// This clears the expanded gateway whichever gateway was removed.
			visibleGateway = null;
			this.InvokeAsync(() =>
			{
				StateHasChanged();
			});
		}

		private bool GetVisibility(Gateway gateway)
		{
			// A null value means every gateway renders collapsed.
			if (visibleGateway == null)
				return false;
			return gateway.Id == visibleGateway.Id;
		}

		private void AddGateway()
		{
			// The name gets a timestamp, on the 24-hour clock, so repeated adds stay distinguishable.
			Gateway newGateway = new Gateway($"Nová brána ({DateTime.Now.ToString("yyyyMMdd_HHmmss")})", GatewayType.Mixed, -1, IPAddress.Parse("169.254.0.1"));
			// This method sets no state and requests no render itself; the list is updated only by
			// the GatewayAdded handler above.
			controlPanel.AddGateway(newGateway);
		}

		void IDisposable.Dispose()
		{
			// These detach exactly the handlers attached in OnInitialized.
			controlPanel.GatewayAdded -= ControlPanel_GatewayAdded;
			controlPanel.GatewayRemoved -= ControlPanel_GatewayRemoved;
		}
	}
}
