using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace JBlazor
{
    public class IdentityUser : Microsoft.AspNetCore.Identity.IdentityUser
    {
    }

    public class IdentityUserRole : IdentityRole
    {
    }

    /// <summary>
    /// The Identity tables, kept in the application's SQLite file.
    /// </summary>
    public class IdentitySqlContext : IdentityDbContext<IdentityUser, IdentityUserRole, string>
    {
        public IdentitySqlContext(DbContextOptions<IdentitySqlContext> options) : base(options)
        {
        }
    }

    /// <summary>
    /// Seeds the defaults: the Identity tables, the admin role and the admin account.
    /// </summary>
    public static class IdentityDefaults
    {
        public const string AdminRole = "Admin";
        public const string AdminName = "admin";
        public const string AdminPassword = "admin";

        /// <summary>
        /// Creates the Identity tables when the file has none (it already holds the application's
        /// tables, so EnsureCreated would add nothing), then the admin role.
        /// </summary>
        public static async Task VytvorVychoziRole(IServiceProvider serviceProvider)
        {
            using var scope = serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<IdentitySqlContext>();
            var connection = context.Database.GetDbConnection();
            await connection.OpenAsync();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "select count(*) from sqlite_master where type='table' and name='AspNetUsers'";
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                    await context.GetService<IRelationalDatabaseCreator>().CreateTablesAsync();
            }

            var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityUserRole>>();
            if (!await roleManager.RoleExistsAsync(AdminRole))
                await roleManager.CreateAsync(new IdentityUserRole { Name = AdminRole });
        }

        /// <summary>
        /// Creates the admin account in the admin role when there is no user at all.
        /// </summary>
        public static async Task VytvorVychozihoAdmina(IServiceProvider serviceProvider)
        {
            using var scope = serviceProvider.CreateScope();
            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
            if (userManager.Users.Any())
                return;

            var admin = new IdentityUser { UserName = AdminName };
            var result = await userManager.CreateAsync(admin, AdminPassword);
            if (result.Succeeded)
                await userManager.AddToRoleAsync(admin, AdminRole);
        }
    }
}
