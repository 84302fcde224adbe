/*
 * Entitlements describes what a license tier allows. It holds the tier plus three optional caps,
 * one for files per session and two per document, and has one factory per tier. Free sets numeric
 * caps of 5, 2 and 2. Pro and Enterprise leave every cap null.
 */
namespace BelbeTo.Core.Services.Licensing
{
    public class Entitlements
    {
        public LicenseType LicenseType { get; set; }
        /// <summary>
        /// Nullable, so a tier can leave a cap unset. The Pro and Enterprise factories do exactly
        /// that, while Free fills in a number.
        /// </summary>
        public int? MaxFilesPerSession { get; set; }
        public int? MaxDiagramsPerDocument { get; set; }
        public int? MaxMermaidRendersPerDocument { get; set; }

        public static Entitlements Free() => new()
        {
            LicenseType = LicenseType.Free,
            MaxFilesPerSession = 5,
            MaxDiagramsPerDocument = 2,
            MaxMermaidRendersPerDocument = 2
        };

        public static Entitlements Pro() => new()
        {
            LicenseType = LicenseType.Pro,
            MaxFilesPerSession = null,
            MaxDiagramsPerDocument = null,
            MaxMermaidRendersPerDocument = null
        };

        public static Entitlements Enterprise() => new()
        {
            LicenseType = LicenseType.Enterprise,
            MaxFilesPerSession = null,
            MaxDiagramsPerDocument = null,
            MaxMermaidRendersPerDocument = null
        };
    }
}
