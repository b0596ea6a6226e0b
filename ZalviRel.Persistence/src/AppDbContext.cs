using ZalviRel.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace ZalviRel.Persistence;

/// <summary>
/// Holds the entity sets and model rules for both SQLite and PostgreSQL; every save goes through
/// the timestamp stamping below.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<Client> Clients => Set<Client>();

    public DbSet<Project> Projects => Set<Project>();

    public DbSet<Shooting> Shootings => Set<Shooting>();

    public DbSet<Asset> Assets => Set<Asset>();

    public DbSet<AssetDerivation> AssetDerivations => Set<AssetDerivation>();

    public DbSet<AppSetting> Settings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Soft-deleted clients are filtered out of normal queries (the
        // conventional EF pattern -- alternative would be to carry
        // "WHERE DeletedAt IS NULL" on every query by hand). `IgnoreQueryFilters()`
        // is the escape hatch for the rare caller that wants to see
        // trashed rows too (e.g. a "restore deleted" admin view).
        modelBuilder.Entity<Client>().HasQueryFilter(client => client.DeletedAt == null);

        // Deleting a parent row clears the foreign key on its dependents
        // (SetNull) rather than deleting them along with it.
        modelBuilder.Entity<Project>()
            .HasOne<Client>(project => project.Client)
            .WithMany()
            .HasForeignKey(project => project.ClientId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<Shooting>()
            .HasOne<Project>(shooting => shooting.Project)
            .WithMany()
            .HasForeignKey(shooting => shooting.ProjectId)
            .OnDelete(DeleteBehavior.SetNull);

        // A shooting can hang off a project and a client at once; deleting either one only clears
        // that key, so the shooting survives with the other link intact.
        modelBuilder.Entity<Shooting>()
            .HasOne<Client>(shooting => shooting.Client)
            .WithMany()
            .HasForeignKey(shooting => shooting.ClientId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<Asset>(asset =>
        {
            // An Asset belongs to at most one Shooting; deleting the
            // shooting clears the asset's ShootingId.
            asset.HasOne<Shooting>(a => a.Shooting)
                .WithMany()
                .HasForeignKey(a => a.ShootingId)
                .OnDelete(DeleteBehavior.SetNull);

            // Hash, camera/lens model and capture date are the columns
            // assets are looked up and filtered by, so each gets an index
            // to avoid a full table scan as the asset count grows.
            asset.HasIndex(a => a.ContentHash);
            asset.HasIndex(a => a.EditedContentHash);
            asset.HasIndex(a => a.CameraModel);
            asset.HasIndex(a => a.LensModel);
            asset.HasIndex(a => a.DateTaken);
        });

        modelBuilder.Entity<AssetDerivation>(derivation =>
        {
            // Both ends restrict deletion: an asset that a derivation
            // edge still references can't be deleted out from under it.
            derivation.HasOne<Asset>(d => d.SourceAsset)
                .WithMany()
                .HasForeignKey(d => d.SourceAssetId)
                .OnDelete(DeleteBehavior.Restrict);

            derivation.HasOne<Asset>(d => d.DerivedAsset)
                .WithMany()
                .HasForeignKey(d => d.DerivedAssetId)
                .OnDelete(DeleteBehavior.Restrict);

            // "Which pieces came from this source?" is the browse query.
            // A piece belongs to at most one source, so the derived-asset
            // index is unique, which also enforces that invariant at the
            // schema level rather than trusting every caller to remember it.
            derivation.HasIndex(d => d.SourceAssetId);
            derivation.HasIndex(d => d.DerivedAssetId)
                .IsUnique();
        });

        // Unique, so a setting key can exist once; adding a second row with the same key fails on
        // save rather than leaving lookups to pick one.
        modelBuilder.Entity<AppSetting>()
            .HasIndex(setting => setting.Key)
            .IsUnique();

        // Registers Video in the model even though no DbSet exposes it; reach it through
        // Set<Video>().
        modelBuilder.Entity<Video>();
    }

    /// <summary>
    /// Both save paths stamp first, so times are set before change detection writes the row.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        StampTimestamps();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// The async path must stamp too, or rows saved through the repositories would keep unset
    /// times.
    /// </summary>
    public override Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        StampTimestamps();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    // Lifecycle timestamps are owned by the database context, not by
    // repositories/services. This keeps Created and LastModified out of
    // the ordinary user-facing record editing flow and ensures every
    // BaseType save is stamped with the same UTC time.
    private void StampTimestamps()
    {
        // Read once so Created and LastModified on every entry of one save share the same instant.
        DateTime now = DateTime.UtcNow;

        // Only entities deriving from BaseType are stamped; other tracked types are left as they
        // are.
        foreach (var entry in ChangeTracker.Entries<BaseType>())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Entity.Created = now;
                    entry.Entity.LastModified = now;
                    break;

                case EntityState.Modified:
                    entry.Entity.LastModified = now;
                    // Keeps Created out of the UPDATE, so a detached entity attached as Modified
                    // with a default Created can't overwrite the stored value.
                    entry.Property(nameof(BaseType.Created)).IsModified = false;
                    break;
            }
        }
    }
}
