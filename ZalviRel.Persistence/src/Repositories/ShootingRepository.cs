/*
 * Stores and loads Shooting records through Entity Framework Core. Every method opens its own
 * AppDbContext from the factory and disposes it when the call ends, so no context or change
 * tracking is shared between calls. Reads are no-tracking queries that also load the shooting's
 * project, that project's client, and the shooting's own client. Writes take detached instances:
 * AddAsync drops navigation references before inserting, and UpdateAsync copies values onto a
 * freshly loaded row. EnsureGeneralShootingsAsync adds missing general shootings so that every
 * client, every project and the no-client case each have one.
 */
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalviRel.Persistence.Repositories;

public sealed class ShootingRepository : IShootingRepository
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public ShootingRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Calls QueryAsync with every filter left null, so it returns all shootings ordered by title.
    /// </summary>
    public Task<IReadOnlyList<Shooting>> GetAllAsync(CancellationToken cancellationToken = default)
        => QueryAsync(cancellationToken: cancellationToken);

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Shootings.CountAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<Shooting>> QueryAsync(
        Guid? clientId = null,
        Guid? projectId = null,
        ShootingState? state = null,
        DateTime? productionFrom = null,
        DateTime? productionTo = null,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<Shooting> query = db.Shootings
            .AsNoTracking()
            .Include(shooting => shooting.Project)
                .ThenInclude(project => project!.Client)
            .Include(shooting => shooting.Client);

        // A shooting matches a client through its own ClientId, or, only when that is null,
        // through its project's ClientId. A shooting whose ClientId names another client is
        // excluded even if its project belongs to the requested client.
        if (clientId.HasValue)
        {
            Guid client = clientId.Value;
            query = query.Where(shooting => shooting.ClientId == client
                || (shooting.ClientId == null && shooting.Project != null && shooting.Project.ClientId == client));
        }

        if (projectId.HasValue)
        {
            Guid project = projectId.Value;
            query = query.Where(shooting => shooting.ProjectId == project);
        }

        if (state.HasValue)
        {
            // The enum is compared by its integer value on both sides.
            int lifecycleState = (int)state.Value;
            query = query.Where(shooting => (int)shooting.State == lifecycleState);
        }

        // Both date bounds are inclusive. If from is later than to, the query returns an empty
        // list; if they are equal, only shootings with exactly that ProductionDate match.
        if (productionFrom.HasValue)
        {
            DateTime from = productionFrom.Value;
            query = query.Where(shooting => shooting.ProductionDate >= from);
        }

        if (productionTo.HasValue)
        {
            DateTime to = productionTo.Value;
            query = query.Where(shooting => shooting.ProductionDate <= to);
        }

        return await query.OrderBy(shooting => shooting.Title).ToListAsync(cancellationToken);
    }

    public async Task<Shooting?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Shootings
            .AsNoTracking()
            .Include(shooting => shooting.Project)
                .ThenInclude(project => project!.Client)
            .Include(shooting => shooting.Client)
            .FirstOrDefaultAsync(shooting => shooting.Id == id, cancellationToken);
    }

    public async Task AddAsync(Shooting shooting, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Clearing these references means Add tracks only this shooting and not the objects it
        // points to. The links are kept through the foreign key values alone. The caller's object
        // is changed by this.
        shooting.Project = null;
        shooting.Client = null;
        db.Shootings.Add(shooting);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task EnsureGeneralShootingsAsync(string generalTitle, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // A general shooting with no ProjectId is a client-level one, and a null ClientId marks
        // the one that belongs to no client at all.
        List<Guid?> coveredClients = await db.Shootings
            .Where(shooting => shooting.IsGeneral && shooting.ProjectId == null)
            .Select(shooting => shooting.ClientId)
            .ToListAsync(cancellationToken);

        List<Guid?> expectedClients = await db.Clients.Select(client => (Guid?)client.Id).ToListAsync(cancellationToken);
        // Adding null means a general shooting with neither client nor project is also created if
        // none exists.
        expectedClients.Add(null);

        // Except runs in memory and yields distinct values, so each missing key gets one new row.
        // Example: clients A and B, covered {A} gives expected {A, B, null} and adds shootings for
        // B and null.
        foreach (Guid? missingClient in expectedClients.Except(coveredClients))
        {
            db.Shootings.Add(new Shooting
            {
                Title = generalTitle,
                ClientId = missingClient,
                State = ShootingState.Planning,
                IsGeneral = true
            });
        }

        // Project-level general shootings are keyed by ProjectId, and the rows created below leave
        // ClientId unset.
        List<Guid> coveredProjects = await db.Shootings
            .Where(shooting => shooting.IsGeneral && shooting.ProjectId != null)
            .Select(shooting => shooting.ProjectId!.Value)
            .ToListAsync(cancellationToken);

        List<Guid> expectedProjects = await db.Projects.Select(project => project.Id).ToListAsync(cancellationToken);

        foreach (Guid missingProject in expectedProjects.Except(coveredProjects))
        {
            db.Shootings.Add(new Shooting
            {
                Title = generalTitle,
                ProjectId = missingProject,
                State = ShootingState.Planning,
                IsGeneral = true
            });
        }

        // Both batches are written in one SaveChangesAsync call.
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAsync(Shooting shooting, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // If no row has this Id, the method throws instead of inserting one.
        Shooting existing = await db.Shootings.FindAsync(new object[] { shooting.Id }, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shooting.Id}' does not exist.");
        // SetValues copies scalar property values from the passed shooting onto the tracked row,
        // so only the values that differ are marked as changed. The argument's navigation
        // properties are not applied.
        db.Entry(existing).CurrentValues.SetValues(shooting);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        Shooting? shooting = await db.Shootings.FindAsync(new object[] { id }, cancellationToken);
        // Deleting an Id that does not exist does nothing and does not throw.
        if (shooting is not null)
        {
            db.Shootings.Remove(shooting);
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
