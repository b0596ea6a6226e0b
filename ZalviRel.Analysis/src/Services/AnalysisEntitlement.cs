namespace ZalviRel.Analysis.Services;

/// <summary>
/// The licence check in front of the model analyzers: subjects and detections run only while the
/// server holds a valid licence. The server is asked each time; a server that cannot be asked
/// counts as holding none. Duplicates and sharpness need no models and no licence.
/// </summary>
public sealed class AnalysisEntitlement(Func<CancellationToken, Task<bool>> serverLicenceIsValid)
{
    public async Task<bool> AllowsModelAnalysisAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await serverLicenceIsValid(cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}
