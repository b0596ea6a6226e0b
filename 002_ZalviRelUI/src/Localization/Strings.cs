namespace ZalviRel.UI.Localization
{
    /// <summary>
    /// Anker für IStringLocalizer&lt;Strings&gt;.
    /// </summary>
    public sealed class Strings
    {
        /// <summary>
        /// Private constructor: the type exists only as a resource anchor and is never
        /// instantiated.
        /// </summary>
        private Strings() { }
    }
}
