using System;

namespace BelbeTo.Core.Services.Licensing
{
    /// <summary>
    /// Serialized to JSON and stored encrypted by LicenseManager. The setters allow
    /// System.Text.Json to round-trip it.
    /// </summary>
    public class LicenseFile
    {
        public string Key { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public LicenseType LicenseType { get; set; }

        public DateTime IssuedAt { get; set; }
        /// <summary>
        /// Null means no expiry. The license never expires by date.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        public DateTime? ActivationDate { get; set; }

        public string CustomerName { get; set; }
        public string ProductVersion { get; set; }
        public string MachineCode { get; set; }

        /// <summary>Populated from enterprise .lic meta when offline enterprise activation succeeds.</summary>
        public string CompanyName { get; set; }

        /// <summary>Normalized domain (lowercase, no scheme/path), e.g. acme.com.</summary>
        public string CompanyDomain { get; set; }

        /// <summary>
        /// Must be true, with a non-blank CompanyDomain, before an Enterprise record grants
        /// entitlements. Pro activation always sets it to false.
        /// </summary>
        public bool EnterpriseDomainVerified { get; set; }

        /// <summary>Path of the enterprise license file used for activation, when applicable.</summary>
        public string LicenseFileSource { get; set; }
    }
}
