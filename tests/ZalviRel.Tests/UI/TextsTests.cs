using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using System.Text.RegularExpressions;
using ZalviRel.Core.Diagnostics.SelfTests;
using ZalviRel.Core.Editing.Lightroom.Export;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Enums.Materials;
using ZalviRel.Core.Platform;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Core.Work;
using ZalviRel.UI.Localization;

namespace ZalviRel.Tests.UI;

public partial class TextsTests
{
    /// <summary>The keys the screens build from an enum's members (L[$"Prefix{value}"]).</summary>
    private static readonly (string Prefix, Type Members)[] Built =
    [
        ("State_", typeof(ShootingState)), ("Backup_State_", typeof(ShootingBackupState)),
        ("CollectionVisibility_", typeof(CollectionVisibility)), ("Sort_", typeof(AssetSortOrder)),
        ("Materials_Kind", typeof(MaterialKind)), ("Materials_Hint", typeof(MaterialKind)),
        ("Transfer_Phase", typeof(ShootingTransferPhase)), ("FeatureTier_", typeof(FeatureTier)),
        ("SeatModel_", typeof(SeatModel)), ("Audit_Action", typeof(AuditAction)),
        ("Audit_Target", typeof(AuditTargetType)), ("Work_Kind", typeof(HostWorkKind)),
        ("Work_Outcome", typeof(WorkRunOutcome)), ("SelfTest_Step_", typeof(SelfTestStepKind)),
        ("SelfTest_Status_", typeof(SelfTestStatus)), ("Assets_Type", typeof(AssetMediaType)),
        ("ExportPreset_Sharpening_", typeof(LightroomExportSharpening)),
        ("ExportPreset_SharpeningAmount_", typeof(LightroomExportSharpeningAmount)),
        ("ExportPreset_Metadata_", typeof(LightroomExportMetadata)),
    ];

    /// <summary>Every key the compiled UI and desktop name (L["..."], nameof(Strings.X), keys handed
    /// to helpers) has an English text, but for the prefixes of the keys built from enums.</summary>
    [Fact]
    public void EveryKeyTheScreensUseHasAText()
    {
        var texts = Texts();
        var missing = new[] { typeof(Strings).Assembly, typeof(ZalviRel.Desktop.Program).Assembly }
            .SelectMany(assembly => Literals(assembly.Location))
            .Where(literal => KeyPattern().IsMatch(literal))
            .Where(key => !texts.Contains(key) && !Built.Any(entry => entry.Prefix == key))
            // A settings section's header also shows the section's introduction (SettingsSectionHeader).
            .Concat(texts.Where(key => key.StartsWith("Settings_Section", StringComparison.Ordinal) && !key.EndsWith("Intro")
                && key != "Settings_SectionsLabel" && !texts.Contains(key + "Intro")).Select(key => key + "Intro"))
            .Distinct().Order().ToList();

        Assert.True(missing.Count == 0, "No text for: " + string.Join(", ", missing));
    }

    /// <summary>The keys the screens build from an enum's members have a text for every member.</summary>
    [Fact]
    public void EveryMemberOfAnEnumTheScreensNameHasAText()
    {
        var texts = Texts();

        var missing = Built.SelectMany(entry => Enum.GetNames(entry.Members).Select(name => entry.Prefix + name))
            .Where(key => !texts.Contains(key)).ToList();

        Assert.True(missing.Count == 0, "No text for: " + string.Join(", ", missing));
    }

    private static HashSet<string> Texts() =>
        new ResourceManager("ZalviRel.UI.Localization.Strings", typeof(Strings).Assembly)
            .GetResourceSet(System.Globalization.CultureInfo.InvariantCulture, true, true)!
            .Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key).ToHashSet();

    private static IEnumerable<string> Literals(string path)
    {
        using var reader = new PEReader(File.OpenRead(path));
        var metadata = reader.GetMetadataReader();
        var handle = MetadataTokens.UserStringHandle(1);
        var literals = new List<string>();
        while (!handle.IsNil)
        {
            literals.Add(metadata.GetUserString(handle));
            handle = metadata.GetNextHandle(handle);
        }
        return literals;
    }

    [GeneratedRegex("^[A-Z][A-Za-z0-9]*_[A-Z][A-Za-z0-9_]*$")]
    private static partial Regex KeyPattern();
}
