/*
 * Configures dependency injection and the HTTP pipeline for a server-side Blazor app.
 * ConfigureServices loads the SQLite settings and resolves the database path. It registers
 * Blazorise, Identity on that SQLite file with loose password rules, persisted data-protection
 * keys and an HttpClient. It then adds shared singletons (configs, HAL manager, database manager,
 * control panel) and per-circuit services. Configure orders the middleware, maps endpoints and
 * then synchronously seeds the default roles and admin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using Blazorise;
using Blazorise.Bootstrap;
using Blazorise.Icons.FontAwesome;
using JBlazor;
using JData.SqlLite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Rentador
{
    public class Startup
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private PathConfig pathConfig;

        public Startup(IConfiguration configuration, IWebHostEnvironment environment)
        {
            Configuration = configuration;
            Environment = environment;
            // This uses the same two-levels-up root as Program. The instance is read by
            // SetSqliteConfig and later registered as a singleton.
            pathConfig = new PathConfig(Directory.GetParent(Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).FullName).FullName);
        }

        public IConfiguration Configuration { get; }

        public IWebHostEnvironment Environment { get; }

        /// <summary>
        /// Follows the same load-or-create pattern as Program's config loaders. It returns null on
        /// any exception, and ConfigureServices then kills the process.
        /// </summary>
        private SqliteConfig SetSqliteConfig()
        {
            SqliteConfig sqliteConfig = null;
            string configFile = Path.Combine(pathConfig.ConfigFolder, "SqliteConfig.cfg");

            try
            {
                if (File.Exists(configFile))
                {
                    sqliteConfig = SqliteConfig.FromFile(configFile);
                }
                else
                {
                    sqliteConfig = new SqliteConfig();
                    sqliteConfig.ToFile(configFile);
                    Console.WriteLine("Default SqliteConfig.cfg file created...");
                    Console.WriteLine("Path=" + configFile);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading SqliteConfig ...");
                Console.WriteLine("Error:");
                Console.WriteLine(ex.Message);
                logger.Error("Cannot load SqliteConfig.cfg -> " + ex.Message);
            }

            return sqliteConfig;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            SqliteConfig sqliteConfig = SetSqliteConfig();
            if (sqliteConfig is null)
                Process.GetCurrentProcess().Kill();

            // appFolder is the executable's own folder, so the data-protection keys sit beside the
            // executable, one level below PathConfig's root.
            string appFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string keysFolder = Path.Combine(appFolder, "DataProtectionKeys");
            if (!Directory.Exists(keysFolder))
                Directory.CreateDirectory(keysFolder);

            services
                .AddBlazorise(options =>
                {
                    options.ChangeTextOnKeyPress = true;
                })
                .AddBootstrapProviders()
                .AddFontAwesomeIcons();

            services.AddHttpContextAccessor();

            // A relative DbFilePath is resolved against DatabaseFolder. For example, "app.db" with
            // DatabaseFolder /opt/app/db becomes /opt/app/db/app.db. An absolute path is kept as
            // it is. The resolved path is shared by the DbContext and DbManager.
            if (!Path.IsPathRooted(sqliteConfig.DbFilePath))
                sqliteConfig.DbFilePath = Path.GetFullPath(Path.Combine(pathConfig.DatabaseFolder, sqliteConfig.DbFilePath));

            // Creates the database's parent folder before either the context or DbManager opens
            // the file.
            if (!Directory.Exists(Path.GetDirectoryName(sqliteConfig.DbFilePath)))
                Directory.CreateDirectory(Path.GetDirectoryName(sqliteConfig.DbFilePath));

            services.AddDbContext<IdentitySqlContext>(options =>
                options.UseSqlite("Data Source =" + sqliteConfig.DbFilePath + ";"));

            services.AddIdentity<JBlazor.IdentityUser, JBlazor.IdentityUserRole>()
                .AddDefaultUI()
                .AddDefaultTokenProviders()
                .AddEntityFrameworkStores<IdentitySqlContext>();

            // With these settings any password of three or more characters is accepted, new users
            // are not subject to lockout, and several users may share an email.
            services.Configure<IdentityOptions>(options =>
            {
                options.Lockout.AllowedForNewUsers = false;
                options.Password.RequireDigit = false;
                options.Password.RequiredLength = 3;
                options.Password.RequiredUniqueChars = 0;
                options.Password.RequireLowercase = false;
                options.Password.RequireNonAlphanumeric = false;
                options.Password.RequireUppercase = false;
                options.User.RequireUniqueEmail = false;
            });

            // Keys are persisted so authentication cookies remain valid across restarts. Only on
            // Windows are they also encrypted at rest with DPAPI.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                logger.Debug("Operační systém: Windows");
                services.AddDataProtection()
                    .PersistKeysToFileSystem(new DirectoryInfo(keysFolder))
                    .ProtectKeysWithDpapi();
            }
            else
            {
                logger.Debug("Operační systém: Linux");
                services.AddDataProtection()
                    .PersistKeysToFileSystem(new DirectoryInfo(keysFolder));
            }

            // An HttpClient is added only if none is registered yet. Each scope gets one whose
            // base address is the app's own base URI, so relative requests reach this server.
            if (!services.Any(x => x.ServiceType == typeof(HttpClient)))
            {
                services.AddScoped(s =>
                {
                    var navigationManager = s.GetRequiredService<NavigationManager>();
                    return new HttpClient { BaseAddress = new Uri(navigationManager.BaseUri) };
                });
            }

            string nlogConfigFile = Path.Combine(pathConfig.ConfigFolder, "NlogConfig.cfg");
            // Reads the NLog file without an existence check. It relies on Program having created
            // it before the host was built.
            NlogConfig nlogConfig = NlogConfig.FromFile(nlogConfigFile);
            services.AddSingleton(nlogConfig);
            services.AddSingleton(pathConfig);

            var halManager = new Rentador.HAL.HalManager();
            services.AddSingleton(halManager);

            var dbManager = new Rentador.Data.DbManager(sqliteConfig.DbFilePath);
            services.AddSingleton(dbManager);

            // The control panel is built once, here, with the shared HAL and database managers and
            // the web root path, and is then shared as a singleton.
            // The panel empties the web plans folder on start, and uploads land in data/files
            // beside the config folder; both must exist.
            Directory.CreateDirectory(Path.Combine(Environment.WebRootPath, "data/plans"));
            Directory.CreateDirectory(Path.Combine(Directory.GetParent(appFolder).FullName, "data/files"));
            // HAL and database managers are created once and handed both to the container and to
            // the control panel, so all consumers share the same instances.
            var controlPanel = new Rentador.Core.ControlPanel(halManager, dbManager, Environment.WebRootPath);
            services.AddSingleton(controlPanel);

            // In server-side Blazor, scoped services live for one circuit, so each browser
            // connection gets its own resize service and notification state.
            services.AddScoped<BrowserResizeService>();
            services.AddScoped<NotificationState>();

            // The default authentication scheme is named "Identity.Application".
            services.AddAuthentication("Identity.Application").AddCookie();
            services.AddRazorPages();
            services.AddServerSideBlazor();

            // The second registration resolves to the same scoped provider instance through a
            // cast. This lets the host page set authentication state on the provider that
            // components read. The provider must derive from ServerAuthenticationStateProvider.
            services.AddScoped<AuthenticationStateProvider, Rentador.Areas.Identity.RevalidatingIdentityAuthenticationStateProvider<JBlazor.IdentityUser>>();
            services.AddScoped<IHostEnvironmentAuthenticationStateProvider>(sp =>
                (ServerAuthenticationStateProvider)sp.GetRequiredService<AuthenticationStateProvider>());
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IServiceProvider serviceProvider)
        {
            // Development shows detailed exception and database error pages. Otherwise errors go
            // to /Error and HSTS is sent.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                app.UseDatabaseErrorPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            // Any request path containing "/Identity", in any letter case as routing matches it, is
            // rewritten to the root before static files and routing run. This makes the default
            // Identity UI pages unreachable directly.
            app.Use(async (context, next) =>
            {
                string path = context.Request.Path.Value;
                if (path.Contains("/Identity", StringComparison.OrdinalIgnoreCase))
                    context.Request.Path = "/";

                await next();
            });

            app.UseStaticFiles();
            app.UseRouting();

            // The client address and scheme are taken from X-Forwarded-For and X-Forwarded-Proto
            // headers before authentication runs.
            app.UseForwardedHeaders(new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
            });

            // Authentication must run before authorization so that the user is known when policies
            // are checked.
            app.UseAuthentication();
            app.UseAuthorization();

            app.ApplicationServices
                .UseBootstrapProviders()
                .UseFontAwesomeIcons();

            // Controllers and the Blazor SignalR hub are mapped first. Every other path falls back
            // to the _Host page, which starts the Blazor app.
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapBlazorHub();
                endpoints.MapFallbackToPage("/_Host");
            });

            // Wait blocks startup until the default roles exist, and only then runs
            // VytvorVychozihoAdmina. Exceptions propagate out of host startup to Program's catch
            // block.
            IdentityDefaults.VytvorVychoziRole(serviceProvider).Wait();
            IdentityDefaults.VytvorVychozihoAdmina(serviceProvider).Wait();
        }
    }
}
