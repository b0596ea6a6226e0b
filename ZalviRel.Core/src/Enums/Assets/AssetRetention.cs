namespace ZalviRel.Core.Enums.Assets;

public enum AssetRetention
{
    Active,

    /// <summary>Ingest synthesis: a loser of the two-step test, replaced by
    /// a strictly better photo of the same content.</summary>
    Archived,

    /// <summary>The editor's verdict, by gesture: still reachable, carries
    /// no keywords, hidden from the rungs by default.</summary>
    Discarded,

    /// <summary>A split leaves its source as it was.</summary>
    Keep
}
