using ZalviRel.Core.Diagnostics.SelfTests;

namespace ZalviRel.Diagnostics.SelfTests;

public sealed partial class SelfTestService
{
    /// <summary>
    /// The catalog acknowledges a change: the test shooting is written once more and must come
    /// back with the written text and a new concurrency token.
    /// </summary>
    private async Task<StepOutcome> CheckPlatformAsync(RunState state, CancellationToken cancellationToken)
    {
        if (state.ShootingId is not { } shootingId || await shootings.GetByIdAsync(shootingId, cancellationToken) is not { } shooting)
        {
            return new StepOutcome(SelfTestStatus.Skipped, "No test shooting — the catalog step did not get that far.", []);
        }

        var before = shooting.ConcurrencyToken;
        var marker = "__selftest__" + Guid.NewGuid().ToString("N");
        shooting.Description = marker;
        await shootings.UpdateAsync(shooting, cancellationToken);
        var stored = await shootings.GetByIdAsync(shootingId, cancellationToken);

        return stored?.Description == marker && stored.ConcurrencyToken != before
            ? new StepOutcome(SelfTestStatus.Passed, "The catalog took a change and acknowledged it.", [])
            : new StepOutcome(SelfTestStatus.Failed, "The catalog did not give back the change just written.", []);
    }

    /// <summary>Deletes a shooting and purges it from the catalog; returns how many asset entries
    /// went with it.</summary>
    private async Task<int> RemoveShootingAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        await shootings.DeleteAsync(shootingId, cancellationToken);
        return (await shootings.PurgeAsync(shootingId, cancellationToken)).Count;
    }
}
