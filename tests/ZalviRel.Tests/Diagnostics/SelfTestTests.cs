using ZalviRel.Core.Diagnostics.SelfTests;
using ZalviRel.Interfaces.Diagnostics;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.Tests.Diagnostics;

[Collection(nameof(StandIn))]
public class SelfTestTests(StandIn standIn)
{
    [Fact]
    public async Task TheSelfTestImportsItsSamplesAndReportsAMissingFfmpeg()
    {
        var settings = standIn.Get<ISettingsRepository>();
        var library = Path.Combine(standIn.DataDirectory, "library");
        Directory.CreateDirectory(library);
        await settings.SetValueAsync("LibraryRoot", library);
        await settings.SetValueAsync("FfmpegPath", Path.Combine(standIn.DataDirectory, "missing", "ffmpeg"));
        try
        {
            var report = await standIn.Get<ISelfTestService>().RunAsync();
            var steps = report.Steps.ToDictionary(step => step.Kind);

            Assert.Equal(SelfTestStatus.Failed, steps[SelfTestStepKind.Environment].Status);
            Assert.Contains("missing", steps[SelfTestStepKind.Environment].Message);
            Assert.NotEqual(SelfTestStatus.Failed, steps[SelfTestStepKind.Ingest].Status);
            Assert.NotEqual(SelfTestStatus.Failed, steps[SelfTestStepKind.Cleanup].Status);
        }
        finally
        {
            await settings.SetValueAsync("FfmpegPath", "");
        }
    }
}
