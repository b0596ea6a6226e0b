/*
 * Registers the EF Core context factory and the repositories, choosing the database provider from
 * configuration. AddPersistence binds the "Persistence" section into PersistenceOptions, or uses a
 * fresh default instance when the section is absent, reads both named connection strings, and
 * hands them to ConfigureProvider. SQLite falls back to a per-user file when no connection string
 * is set. Postgres has no fallback and throws without one. Both providers look for migrations in
 * this assembly.
 */
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Persistence.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Persistence;

public static class DependencyInjection
{
    public const string SqliteConnectionName = "Sqlite";
    public const string PostgresConnectionName = "Postgres";

    /// <summary>
    /// The assembly that defines AppDbContext, so both providers use the same migrations location
    /// whichever host project runs.
    /// </summary>
    private static string MigrationsAssemblyName { get; } =
        typeof(AppDbContext).Assembly.GetName().Name!;

    public static IServiceCollection AddPersistence(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        PersistenceOptions options = configuration.GetSection(PersistenceOptions.SectionName)
            .Get<PersistenceOptions>() ?? new PersistenceOptions();

        string? sqliteConnection = configuration.GetConnectionString(SqliteConnectionName);
        string? postgresConnection = configuration.GetConnectionString(PostgresConnectionName);

        // AddDbContextFactory (not AddDbContext) so services can inject
        // IDbContextFactory<AppDbContext> and create a short-lived context
        // for the duration of one unit of work.
        services.AddDbContextFactory<AppDbContext>(db =>
            ConfigureProvider(db, options.Provider, sqliteConnection, postgresConnection),
            ServiceLifetime.Singleton);

        // Scoped lifetime gives one repository instance per DI scope, while the context factory
        // above is a singleton.
        services.AddScoped<IClientRepository, ClientRepository>();
        services.AddScoped<IProjectRepository, ProjectRepository>();
        services.AddScoped<IShootingRepository, ShootingRepository>();
        services.AddScoped<IAssetRepository, AssetRepository>();
        services.AddScoped<IAssetDerivationRepository, AssetDerivationRepository>();
        services.AddScoped<ISettingsRepository, SettingsRepository>();

        return services;
    }

    internal static void ConfigureProvider(
        DbContextOptionsBuilder builder,
        PersistenceProvider provider,
        string? sqliteConnection,
        string? postgresConnection)
    {
        // Any provider value other than Sqlite or Postgres reaches the default branch and throws,
        // naming the two valid values.
        switch (provider)
        {
            case PersistenceProvider.Sqlite:
                builder.UseSqlite(
                    ResolveSqliteConnectionString(sqliteConnection),
                    sqlite => sqlite.MigrationsAssembly(MigrationsAssemblyName));
                break;

            case PersistenceProvider.Postgres:
                // A null, empty or whitespace-only Postgres connection string is treated as
                // missing.
                if (string.IsNullOrWhiteSpace(postgresConnection))
                {
                    throw new InvalidOperationException(
                        $"Persistence provider is '{PersistenceProvider.Postgres}' but no " +
                        $"'{PostgresConnectionName}' connection string is configured.");
                }

                builder.UseNpgsql(
                    postgresConnection,
                    npgsql => npgsql.MigrationsAssembly(MigrationsAssemblyName));
                break;

            default:
                throw new InvalidOperationException(
                    $"Unsupported persistence provider '{provider}'. Valid values: " +
                    $"{PersistenceProvider.Sqlite}, {PersistenceProvider.Postgres}.");
        }
    }

    // Without a configured connection string the database lives in
    // "{LocalAppData}/ingest.studio/ingest.studio.db".
    internal static string ResolveSqliteConnectionString(string? configured)
    {
        // A configured string is returned untouched. Only null, empty or whitespace falls through
        // to the default location.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        // SpecialFolderOption.Create asks for the folder to be created if it does not exist yet.
        string folder = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);

        // GetFolderPath can return an empty string when the profile
        // folder isn't available -- fall back to the application's base
        // directory rather than building "/ingest.studio/..".
        if (string.IsNullOrWhiteSpace(folder))
        {
            folder = AppContext.BaseDirectory;
        }

        string directory = Path.Combine(folder, "ingest.studio");
        // SQLite creates the database file itself but not missing parent folders, so the folder is
        // made first. The call does nothing when the folder already exists.
        Directory.CreateDirectory(directory);

        // GetFullPath yields an absolute path even if the base folder was relative.
        string dbPath = Path.GetFullPath(Path.Combine(directory, "ingest.studio.db"));
        return $"Data Source={dbPath}";
    }
}
