namespace ZalviRel.Core.Enums.Assets;

public enum DerivationKind
{
    /// <summary>A video split segment — <c>derived_from</c> the source.</summary>
    Split
}
