using ZalviRel.Core.Enums.Accounts;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.UI.Authorization;

/// <summary>
/// The authorization policies the catalog's pages name: administration is for the Admin role.
/// </summary>
public static class CatalogPolicies
{
    public const string Administration = "catalog-administration";

    public static void AddCatalogAuthorization(IServiceCollection services) =>
        services.AddAuthorizationCore(options =>
            options.AddPolicy(Administration, policy => policy.RequireRole(nameof(UserRole.Admin))));
}
