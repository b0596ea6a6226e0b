/*
 * The private constructor keeps Strings from being instantiated, so the class works only as a type
 * argument and a holder of key constants. Each constant's value equals its own name through
 * nameof, so renaming one changes the looked-up key.
 */
namespace ZalviRel.UI.Localization
{
    /// <summary>
    /// Anker für IStringLocalizer&lt;Strings&gt;.
    /// </summary>
    public sealed class Strings
    {
        /// <summary>
        /// No instances are ever needed; only the type identity matters to the localizer.
        /// </summary>
        private Strings() { }

        // Keys the asset filters name their chips by.
        public const string Filter_Client = nameof(Filter_Client);
        /// <summary>
        /// Like its neighbours, any new filter key needs a matching resource entry, or the
        /// localizer finds no value for it.
        /// </summary>
        public const string Filter_Shooting = nameof(Filter_Shooting);
        public const string Filter_Type = nameof(Filter_Type);
        public const string Filter_DateRange = nameof(Filter_DateRange);
        public const string Filter_Iso = nameof(Filter_Iso);
        public const string Filter_Aperture = nameof(Filter_Aperture);
        public const string Filter_FocalLength = nameof(Filter_FocalLength);
        public const string Filter_MinRating = nameof(Filter_MinRating);
        public const string Filter_Sharpness = nameof(Filter_Sharpness);
        public const string Filter_Camera = nameof(Filter_Camera);
        public const string Filter_Lens = nameof(Filter_Lens);
        public const string Filter_ColorLabel = nameof(Filter_ColorLabel);
        public const string Filter_Keywords = nameof(Filter_Keywords);
    }
}
