/*
 * Data row for one legacy status type, read from StatusType.bin; each name comes in nine
 * languages, once in common and once in abbreviated form.
 */
namespace MigrationLegacyService.LegacyClasses
{
    /// <summary>
    /// A legacy status type with its names in each language and its behavior flags.
    /// </summary>
    public class StatusType
    {
        public int Id { get; set; }
        /// <summary>
        /// Common names, one property for each language suffix; each one can be null independently
        /// of the others.
        /// </summary>
        public string CommonNameDe { get; set; }
        public string CommonNameEn { get; set; }
        public string CommonNameEs { get; set; }
        public string CommonNameFr { get; set; }
        public string CommonNameIt { get; set; }
        public string CommonNameJa { get; set; }
        public string CommonNameKo { get; set; }
        public string CommonNamePt { get; set; }
        public string CommonNameZh { get; set; }
        /// <summary>
        /// Abbreviated names use the same nine language suffixes as the common names above.
        /// </summary>
        public string AbbrvNameDe { get; set; }
        public string AbbrvNameEn { get; set; }
        public string AbbrvNameEs { get; set; }
        public string AbbrvNameFr { get; set; }
        public string AbbrvNameIt { get; set; }
        public string AbbrvNameJa { get; set; }
        public string AbbrvNameKo { get; set; }
        public string AbbrvNamePt { get; set; }
        public string AbbrvNameZh { get; set; }
        /// <summary>
        /// Kept as the legacy text value; nothing here parses or checks it.
        /// </summary>
        public string BackgroundColor { get; set; }
        /// <summary>
        /// Behavior flags copied exactly as stored in the legacy row.
        /// </summary>
        public bool GenerateAlert { get; set; }
        public bool HideIssuedToolState { get; set; }
        public bool IssuedWarning { get; set; }
        public bool ReturnWarning { get; set; }
    }
}
