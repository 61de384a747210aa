using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Blazorise;
using Bunit;
using JBlazor;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Rentador.Components;
using Rentador.Core;
using Xunit;

namespace Rentador.Tests
{
    /// <summary>
    /// The screens rendered as Startup wires them, over a test panel.
    /// </summary>
    public sealed class ScreenTests : BunitContext
    {
        private readonly TestPanel test = new TestPanel();
        private readonly NotificationState notifications = new NotificationState();

        public ScreenTests()
        {
            // Loose mode answers any JS call no test has set up with a default value instead of
            // failing the render.
            JSInterop.Mode = JSRuntimeMode.Loose;
            // Blazorise text edits update their bound value as text is typed.
            Services.AddBlazorise(options => options.ChangeTextOnKeyPress = true);
            // The same panel, database and notification state are handed to every component, so a
            // test can read back what a screen changed.
            Services.AddSingleton(test.Panel);
            Services.AddSingleton(test.Db);
            Services.AddSingleton(notifications);
        }

        protected override void Dispose(bool disposing)
        {
            // Components are disposed first, while the panel they use still exists.
            base.Dispose(disposing);
            test.Dispose();
        }

        [Fact]
        public void SettingsAreSavedAndTakeEffect()
        {
            // Starts with traffic allowed, so the saved switch visibly flips it to blocked.
            test.Panel.Settings.BlockGatewaysCommunication = false;
            test.Panel.SaveSettings();
            var cut = Render<PanelSettings>();

            // The first select picks option 3, which is read back as StartupPage "Buttons"; the
            // second switch blocks gateway traffic.
            cut.FindAll("select")[0].Change("3");
            cut.FindAll(".custom-switch input")[1].Change(true);
            cut.Find("button").Click();

            // The running HAL is blocked at once, not only the stored setting.
            Assert.True(test.Hal.BlockCommunication);
            var saved = test.Db.LoadSettings();
            Assert.Equal(("Buttons", true), (saved.StartupPage, saved.BlockGatewaysCommunication));
            Assert.Equal("Nastavení uloženo", notifications.Notifications.Single().Value.Text);
            // The save notice expires by itself within 5 s.
            Assert.True(TestPanel.WaitFor(() => notifications.Notifications.Count == 0, 5000));
        }

        [Fact]
        public void ButtonsSwitchGroupsAndShowLuxForAutomaticOnes()
        {
            var gateway = new Gateway("GW", GatewayType.Mixed, 0, IPAddress.Parse("127.0.0.41"));
            gateway.Nodes.Add(new Node(0, "0F.6E", NodeType.UNKNOWN, "Světlo", 1, gateway, "", 20, Device.LIGHT, 100));
            test.Panel.AddGateway(gateway);
            var manual = new Group("Ruční", "", PowerState.OFF, 70);
            test.Panel.AddGroup(manual);
            test.Panel.AddToGroup(manual, gateway.Nodes[0]);
            // The automatic group shows its lux band, 300 - 400, instead of a switch button, so
            // only the manual group has 'Zapnout'.
            test.Panel.AddGroup(new Group(0, "Auto", "", PowerState.ON, 50, 1, -1, 300, 400));

            var cut = Render<PanelButtons>();
            Assert.Single(cut.FindAll("button:contains('Zapnout')"));
            Assert.Contains("LUX: 300 - 400", cut.Markup);

            cut.Find("button:contains('Zapnout')").Click();
            Assert.Equal((PowerState.ON, PowerState.ON), (manual.Power, gateway.Nodes[0].Power));
            cut.Find("button:contains('Vypnout')").Click();
            Assert.Equal(PowerState.OFF, gateway.Nodes[0].Power);
        }

        [Fact]
        public void NodeListSortsByTheChosenKeys()
        {
            var gateway = new Gateway("GW", GatewayType.Mixed, 0, IPAddress.Parse("127.0.0.42"));
            foreach (var (name, number) in new[] { ("B", 1), ("A", 2), ("C", 3) })
                gateway.Nodes.Add(new Node(0, "0F.6E", NodeType.UNKNOWN, name, number, gateway, "", 20, Device.LIGHT, 100));
            test.Panel.AddGateway(gateway);
            var cut = Render<Nodes>(p => p.Add(n => n.NodeList, gateway.Nodes.ToList()));
            // Only one-letter header texts are kept, which are the node names; any other bold
            // header text is dropped.
            string Order() => string.Concat(cut.FindAll(".card-header p.font-weight-bold").Select(e => e.TextContent).Where(t => t.Length == 1));
            void Sort(string key) => cut.Find($".right-panel-sort .custom-control:contains('{key}')").Click();

            // The default order is by name ascending.
            Assert.Equal("ABC", Order());
            // After two clicks on Název the list reads CBA, which is name descending.
            Sort("Název");
            Sort("Název");
            Assert.Equal("CBA", Order());
            // With Adresa prvku added, the name still leads, so the order stays CBA.
            Sort("Adresa prvku");
            Assert.Equal("CBA", Order());
            // Clicking Název again leaves only the address key: B(1), A(2), C(3).
            Sort("Název");
            Assert.Equal("BAC", Order());

            // A tap, and the click the browser emulates after it, change the sort once.
            cut.Find(".right-panel-sort .custom-control:contains('Adresa prvku')").TouchStart();
            // The touch and the click together toggle the address key once, to descending: C(3),
            // A(2), B(1). A double toggle would have left BAC.
            Sort("Adresa prvku");
            Assert.Equal("CAB", Order());
        }

        [Fact]
        public void GatewayCardsKeepTheirGatewayAfterARename()
        {
            test.Panel.Settings.BlockGatewaysCommunication = false;
            test.Panel.SaveSettings();
            test.Serve("127.0.0.43", GatewayStandIn.GatewayNetwork.Parse(new[] { "lux:1" }));
            test.Panel.AddGateway(new Gateway("Luxmetry", GatewayType.Luxmeter, 0, IPAddress.Parse("127.0.0.43")));
            test.Panel.AddGateway(new Gateway("Zzz", GatewayType.Mixed, 0, IPAddress.Parse("127.0.0.44")));
            var cut = Render<Gateways>();
            cut.Find(".card-header:contains('Zzz')").Click();
            cut.Find("input[placeholder='Název brány...']").Input("Bbb");
            // The name is typed and then followed by a key-up, as a user's typing produces.
            cut.Find("input[placeholder='Název brány...']").KeyUp();
            cut.Find("button:contains('Uložit')").Click();
            // Bbb is now first in the panel's list, ahead of Luxmetry, which was added first. The
            // rest of the test checks that Luxmetry's card still acts on the gateway served at
            // 127.0.0.43.
            Assert.Equal("Bbb", test.Panel.Gateways[0].Name);

            cut.Find(".card-header:contains('Luxmetry')").Click();
            cut.Find(".card:contains('Luxmetry') button:contains('Brány')").Click();
            cut.WaitForAssertion(() => Assert.DoesNotContain("Probíhá ověření stavu brány", cut.Markup), System.TimeSpan.FromSeconds(10));
            Assert.Contains("PŘIPOJENO", cut.Find(".card:contains('Luxmetry') .card-header").TextContent);
            Assert.Contains("Kanál: 52", cut.Find(".card:contains('Luxmetry') .card-header").TextContent);
        }

        /// <summary>
        /// The web root of the test panel, for the floorplan screen.
        /// </summary>
        private sealed class WebRoot : Microsoft.AspNetCore.Hosting.IHostingEnvironment
        {
            /// <summary>
            /// Only WebRootPath is set; the other members are there to satisfy the interface.
            /// </summary>
            public string EnvironmentName { get; set; } = "Production";
            public string ApplicationName { get; set; } = "Rentador";
            public string WebRootPath { get; set; }
            public Microsoft.Extensions.FileProviders.IFileProvider WebRootFileProvider { get; set; }
            public string ContentRootPath { get; set; }
            public Microsoft.Extensions.FileProviders.IFileProvider ContentRootFileProvider { get; set; }
        }

        /// <summary>
        /// The services and browser calls the plan screen needs.
        /// </summary>
        private void UsePlans()
        {
            // The path climbs from the test output folder to the source web root, so the plan
            // screen gets a real placeholder image in the temporary web root.
            System.IO.File.Copy("../../../../../src/wwwroot/data/noimage.png", System.IO.Path.Combine(test.WebRoot, "data/noimage.png"));
            Services.AddSingleton<Microsoft.AspNetCore.Hosting.IHostingEnvironment>(new WebRoot { WebRootPath = test.WebRoot });
            Services.AddScoped<BrowserResizeService>();
            // Every canvas size request gets 800 × 600.
            JSInterop.Setup<int[]>("getCanvasSize", _ => true).SetResult(new[] { 800, 600 });
        }

        [Fact]
        public void DeletingAPlanSelectsAnother()
        {
            UsePlans();
            test.Panel.AddFloorplan(new Floorplan("Přízemí", "", ""));
            test.Panel.AddFloorplan(new Floorplan("Patro", "", ""));

            // ShowGroups false renders nodes only.
            var cut = Render<PanelFloorplans>(p => p.Add(f => f.ShowGroups, false));
            var plan = cut.FindComponent<FloorplanComponent>();
            // The first plan added is selected when the screen opens.
            Assert.Equal("Přízemí", plan.Instance.FloorplanObject.Name);

            cut.Find(".floorplan-right-panel-btn:contains('Smazat rozložení')").Click();
            cut.Find(".modal button:contains('Odstranit')").Click();

            cut.WaitForAssertion(() => Assert.Equal("Patro", plan.Instance.FloorplanObject?.Name));
            // The deletion reached the database: a restarted panel loads only Patro.
            Assert.Equal("Patro", Assert.Single(test.Restart().Floorplans).Name);

            cut.Find(".floorplan-right-panel-btn:contains('Smazat rozložení')").Click();
            cut.Find(".modal button:contains('Odstranit')").Click();
            // With no plan left, editing opens no dialog.
            cut.Find(".floorplan-right-panel-btn:contains('Upravit rozložení')").Click();
            Assert.Empty(cut.FindAll(".modal"));
        }

        [Fact]
        public void NodesArePlacedMovedAndSwitchedOnAPlan()
        {
            UsePlans();
            test.Panel.Settings.BlockGatewaysCommunication = false;
            test.Panel.SaveSettings();
            var network = test.Serve("127.0.0.45", GatewayStandIn.GatewayNetwork.Parse(new[] { "switch:1" }));
            var gateway = new Gateway("GW", GatewayType.Mixed, 0, IPAddress.Parse("127.0.0.45"));
            gateway.Nodes.Add(new Node("Světlo", NodeType.Ralrorex_PowerSwitch, 1, gateway));
            test.Panel.AddGateway(gateway);
            var plan = new Floorplan("Přízemí", "", "");
            test.Panel.AddFloorplan(plan);
            var cut = Render<PanelFloorplans>(p => p.Add(f => f.ShowGroups, false));
            // Reads this plan's single stored node position from the database.
            System.Drawing.PointF Stored() => Assert.Single(test.Db.LoadNodeIds(plan)).Value;

            cut.Find(".floorplan-right-panel-btn:contains('Přidat prvek')").Click();
            cut.Find(".modal tbody tr").Click();
            cut.Find(".modal button:contains('Přidat vybrané')").Click();
            var placed = Stored();
            // Adding a node stores it at the same point the plan holds in memory.
            Assert.Equal(placed, Assert.Single(plan.Nodes).Location);

            // Dragging from (100,100) to (130,80) moves right by 30 and up by 20 screen units, so
            // X grows and Y shrinks. The move is sent to the overlay div with z-index 1000, and
            // locking stores the new position.
            cut.Find(".floorplan-light").MouseDown(new MouseEventArgs { ScreenX = 100, ScreenY = 100 });
            cut.Find("div[style*='z-index: 1000']").MouseMove(new MouseEventArgs { ScreenX = 130, ScreenY = 80 });
            cut.Find(".floorplan-light").MouseUp();
            cut.Find(".floorplan-right-panel-btn:contains('Uzamknout rozmístění')").Click();
            Assert.True(Stored().X > placed.X && Stored().Y < placed.Y);

            var touch = new TouchEventArgs { Touches = new[] { new TouchPoint { ScreenX = 10, ScreenY = 10 } } };
            cut.Find(".floorplan-light").TouchStart(touch);
            cut.Find(".floorplan-light").TouchEnd();
            Assert.True(TestPanel.WaitFor(() => network.SwitchesOn.Contains(1)));
        }

        [Fact]
        public void PlanShowsTheGroupsTheFilterKeeps()
        {
            UsePlans();
            var plan = new Floorplan("Přízemí", "", "");
            test.Panel.AddFloorplan(plan);
            foreach (var group in new[] { new Group(0, "Auto", "", PowerState.ON, 50, 1, -1, 20, 30), new Group("Ruční", "", PowerState.OFF, 50) })
            {
                test.Panel.AddGroup(group);
                test.Panel.AddToFloorplan(plan, new GroupLocation(group, new System.Drawing.PointF()));
            }
            var cut = Render<PanelFloorplans>(p => p.Add(f => f.ShowGroups, true));
            string Shown() => string.Join(",", cut.FindAll(".floorplan-group-label").Select(e => e.TextContent));

            Assert.Equal("Auto,Ruční", Shown());
            // Unchecking the luxmeter-controlled filter hides only the automatic group.
            cut.Find(".right-panel-check:contains('Řízená luxmetry') input").Change(false);
            Assert.Equal("Ruční", Shown());
        }

        [Fact]
        public void BulkRenameNamesTheNodesByTheMask()
        {
            var gateway = new Gateway("GW", GatewayType.Mixed, 0, IPAddress.Parse("127.0.0.46"));
            // Each node is created as UNKNOWN, yet the first mask names them PS, LUX and UNKN, so
            // the types follow the HWPIDs.
            foreach (var (hwpid, number) in new[] { ("0F.6E", 1), ("1F.6E", 7), ("00.00", 9) })
                gateway.Nodes.Add(new Node(0, hwpid, NodeType.UNKNOWN, "x", number, gateway, "", 20, Device.LIGHT, 100));
            test.Panel.AddGateway(gateway);
            var cut = Render<Gateways>();
            cut.Find(".card-header:contains('GW')").Click();
            // Reads the names back from the database, sorted by node number, so each result shows
            // what was saved.
            string[] Rename(string mask)
            {
                // The last rename may still be rendering its end; the dialog opens on a later click then.
                cut.WaitForAssertion(() => { cut.Find("button:contains('Hromadné přejmenování prvků')").Click(); Assert.NotEmpty(cut.FindAll(".modal")); });
                cut.Find("input[placeholder='Zadej masku']").Input(mask);
                cut.Find(".modal button:contains('Přejmenovat')").Click();
                cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".modal")));
                return test.Db.LoadGateways().Single().Nodes.OrderBy(n => n.Number).Select(n => n.Name).ToArray();
            }

            Assert.Equal(new[] { "S-PS-1", "S-LUX-7", "S-UNKN-9" }, Rename("S-{TYPE}-{NUM}"));
            // A {TYPE:...} list names types by position: the switch takes Světlo, the luxmeter
            // takes Lux, and the unknown node takes the last entry, ?.
            Assert.Equal(new[] { "1 Světlo", "7 Lux", "9 ?" }, Rename("{NUM} {TYPE:Světlo|Lux|D|MD|T|?}"));
            // Without braces, TYPE: is plain text and only {NUM} is replaced.
            Assert.Equal(new[] { "TYPE:a-1", "TYPE:a-7", "TYPE:a-9" }, Rename("TYPE:a-{NUM}"));
        }

        [Fact]
        public async Task LoginWithTheDefaultAdminAndLogout()
        {
            // Identity uses the same SQLite file as the panel's data.
            Services.AddDbContext<IdentitySqlContext>(o => o.UseSqlite("Data Source=" + test.DbFile));
            Services.AddIdentity<IdentityUser, IdentityUserRole>().AddEntityFrameworkStores<IdentitySqlContext>();
            // The password rules Startup sets.
            Services.Configure<Microsoft.AspNetCore.Identity.IdentityOptions>(o =>
            {
                o.Password.RequireDigit = o.Password.RequireLowercase = o.Password.RequireUppercase = o.Password.RequireNonAlphanumeric = false;
                o.Password.RequiredLength = 3;
            });
            Services.AddHttpContextAccessor();
            var auth = new ServerAuthenticationStateProvider();
            // The state starts anonymous, and the login component changes it.
            auth.SetAuthenticationState(Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()))));
            Services.AddSingleton<AuthenticationStateProvider>(auth);
            Services.AddSingleton<IHostEnvironmentAuthenticationStateProvider>(auth);
            // The default roles and admin account are created before rendering, so the login has a
            // user to find.
            await IdentityDefaults.VytvorVychoziRole(Services);
            await IdentityDefaults.VytvorVychozihoAdmina(Services);
            // The HttpContext carries the test's services, for the sign-in code that resolves
            // services from the request.
            Services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { RequestServices = Services };

            var cut = Render<CascadingAuthenticationState>(p => p.AddChildContent<Pages.Index>());
            void Login(string password)
            {
                cut.Find(".nav-link:contains('Přihlásit')").Click();
                cut.Find("input[placeholder='Zadejte přihlašovací jméno...']").Input("admin");
                cut.Find("input[type=password]").Input(password);
                cut.Find(".modal button:contains('Přihlásit')").Click();
            }

            // A wrong password shows the error message.
            Login("chyba");
            cut.WaitForAssertion(() => Assert.Contains("Chybné přihlašovací jméno nebo heslo...", cut.Markup));

            var users = Services.GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<IdentityUser>>();
            var admin = await users.FindByNameAsync("admin");
            // A lockout ending in an hour makes even the right password fail with the same
            // message, and no logout link appears.
            await users.SetLockoutEnabledAsync(admin, true);
            await users.SetLockoutEndDateAsync(admin, System.DateTimeOffset.UtcNow.AddHours(1));
            Login("admin");
            cut.WaitForAssertion(() => Assert.Contains("Chybné přihlašovací jméno nebo heslo...", cut.Markup));
            Assert.Empty(cut.FindAll(".nav-link:contains('Odhlásit')"));
            // Clearing the lockout end lets the next login through and closes the dialog.
            await users.SetLockoutEndDateAsync(admin, null);

            Login("admin");
            cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".nav-link:contains('Odhlásit')")));
            Assert.Empty(cut.FindAll(".modal"));

            cut.Find(".nav-link:contains('Odhlásit')").Click();
            cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".nav-link:contains('Přihlásit')")));
            // After logout, the provider's user is anonymous again.
            Assert.False((await auth.GetAuthenticationStateAsync()).User.Identity.IsAuthenticated);
        }
    }
}
