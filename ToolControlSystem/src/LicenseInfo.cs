/*
 * Holds license data that is serialized to XML and derives entitlements from it. A legacy base
 * type carries company, installation and single-expiration fields. The derived license adds a
 * scheme version and a list of per-product records. A non-null ExpirationDate switches every
 * entitlement check to the legacy date rules; otherwise the product list drives them.
 * Serialization overrides are picked by scheme version and chained from legacy to version 0 to
 * version 1, each step hiding more elements. Dates are yyyy-MM-dd strings parsed with the
 * invariant culture, and each expiry test adds one day before comparing with today.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

#pragma warning disable SA1402 // File may only contain a single type

namespace ToolControlSystem
{
    /// <summary>
    /// Current license form; the XmlInclude of the base type makes the serializer aware of both
    /// types when handling this one.
    /// </summary>
    [System.Serializable]
    [XmlInclude(typeof(LicenseInfoLegacy))]
    public class LicenseInfo : LicenseInfoLegacy
    {
        /// <summary>
        /// Version number of the current license signature scheme.
        /// </summary>
        [XmlIgnore]
        public const int CurrentLicenseSignatureVersion = 2;

        /// <summary>
        /// Chooses the override set in GetOverridesForSerialization; it reads as 0 when the element
        /// is absent from the XML.
        /// </summary>
        public int LicenseSignatureVersion { get; set; }

        /// <summary>
        /// Validate rejects any non-null ExpirationDate, so only licenses that carry the old date
        /// field take the legacy branches below.
        /// </summary>
        [XmlIgnore]
        public bool IsLegacy => ExpirationDate != null;

        /// <summary>
        /// With expiration day D, D+1 &lt; today holds only from day D+2, so the license is still
        /// valid on the day after D; a malformed date makes ParseExact throw.
        /// </summary>
        [XmlIgnore]
        public bool IsLegacyExpired => IsLegacy && (LicenseProductInfo.ExpirationDateParse(ExpirationDate).AddDays(1) < System.DateTime.Now.Date);

        /// <summary>
        /// Uses IsExpired (support date passed), not IsDemoExpired, so a full product past its
        /// support date no longer enables the customer API.
        /// </summary>
        [XmlIgnore]
        public bool CustomerApiEnabled => Products != null && Products.Any(p => p.AllowCustomerApi && !p.IsExpired);

        [XmlArray]
        public List<LicenseProductInfo> Products { get; set; }

        [XmlIgnore]
        public System.DateTime ExpirationDateTime
        {
            get
            {
                // Gathers every known expiration date so the earliest one can be returned.
                var expirationDates = new List<System.DateTime>();
                if (IsLegacy)
                {
                    expirationDates.Add(LicenseProductInfo.ExpirationDateParse(ExpirationDate));
                }

                if (Products != null)
                {
                    // Reading SupportExpirationDate fills a blank value with a date one year
                    // ahead, so a product without a date contributes that date and keeps it.
                    expirationDates.AddRange(Products.Select(p => LicenseProductInfo.ExpirationDateParse(p.SupportExpirationDate)));
                }

                // Example: legacy date D1 and products with D2 and D3 give min(D1, D2, D3); a
                // non-legacy license with no products falls back to the fixed date in the past.
                return expirationDates.Count > 0 ? expirationDates.Min() : new System.DateTime(2000, 1, 1);
            }
        }

        [XmlIgnore]
        public bool AllowServiceInstallation
        {
            get
            {
                // Legacy licenses grant installation until the legacy date has expired.
                if (IsLegacy)
                {
                    return !IsLegacyExpired;
                }
                else if (Products != null)
                {
                    // Only demo products lose this right after their date; a full product keeps it
                    // past its support date.
                    return Products.Any(p => p.AllowServiceInstallation && !p.IsDemoExpired);
                }
                else
                {
                    return false;
                }
            }
        }

        [XmlIgnore]
        public bool IsServiceDemoExpired
        {
            get
            {
                if (IsLegacy)
                {
                    return !IsLegacyExpired;
                }
                else if (Products != null)
                {
                    // True when some product with service installation is a demo whose date has
                    // passed.
                    return Products.Any(p => p.AllowServiceInstallation && p.IsDemoExpired);
                }
                else
                {
                    return false;
                }
            }
        }

        [XmlIgnore]
        public bool AllowToolCribInstance
        {
            get
            {
                if (IsLegacy)
                {
                    return !IsLegacyExpired;
                }
                else if (Products != null)
                {
                    // Any product with at least one instance that is either a full product or a
                    // demo still in date.
                    return Products.Any(p => !p.IsDemoExpired && (p.NumberOfToolCribInstances > 0));
                }
                else
                {
                    return false;
                }
            }
        }

        [XmlIgnore]
        public bool IsToolCribInstanceDemoExpired
        {
            get
            {
                if (IsLegacy)
                {
                    return !IsLegacyExpired;
                }
                else if (Products != null)
                {
                    // True when some product that carries instances is a demo past its date.
                    return Products.Any(p => p.IsDemoExpired && (p.NumberOfToolCribInstances > 0));
                }
                else
                {
                    return false;
                }
            }
        }

        [XmlIgnore]
        public int NumberOfToolCribInstances
        {
            get
            {
                if (IsLegacy)
                {
                    // Legacy licenses offer their stored maximum until the legacy date expires,
                    // then 0.
                    return IsLegacyExpired ? 0 : ToolCribInstancesMaximum;
                }
                else if (Products != null)
                {
                    // Example: products with 2 and 3 instances where the second is an expired demo
                    // give 2.
                    return Products.Where(p => !p.IsDemoExpired).Sum(p => p.NumberOfToolCribInstances);
                }
                else
                {
                    return 0;
                }
            }
        }

        [XmlIgnore]
        public int NumberOfToolCribSeats
        {
            get
            {
                // Legacy licenses and licenses without products report no seats.
                if (!IsLegacy && Products != null)
                {
                    // Seats are filtered by support expiration while instances are filtered by
                    // demo expiration; example: 5 seats and 2 instances give 3, and 0 seats with 2
                    // instances give -2.
                    return Products.Where(p => !p.IsExpired).Sum(p => p.NumberOfToolCribSeats) - NumberOfToolCribInstances;
                }
                else
                {
                    return 0;
                }
            }
        }

        [XmlIgnore]
        public int NumberOfApiUsers
        {
            get
            {
                // A null product list gives 0; example: unexpired products with 2 and 1 additional
                // users give 3.
                var n = Products?.Where(p => !p.IsExpired).Sum(p => p.AdditionalApiUsers) ?? 0;

                if (CustomerApiEnabled)
                {
                    // Reserves a license for the standard Customer Web API/OPC UA so that it's accomplished when the standard Customer Web API option is enabled and extra API users are purchased for advanced customer functions.
                    n++;
                }

                return n;
            }
        }

        /// <summary>
        /// Picks the XmlAttributeOverrides that match the license form; a null result makes the
        /// serializer use the declared attributes, so every property is written.
        /// </summary>
        public XmlAttributeOverrides GetOverridesForSerialization()
        {
            if (IsLegacy)
            {
                return GetOverridesForLegacySerialization();
            }
            else if (LicenseSignatureVersion == 0)
            {
                return GetOverridesForVersion0Serialization(null);
            }
            else if (LicenseSignatureVersion == 1)
            {
                return GetOverridesForVersion1Serialization(null);
            }
            else
            {
                // Any other version, such as 3 or a negative value, is logged and still serialized
                // with the current layout.
                if (LicenseSignatureVersion != CurrentLicenseSignatureVersion)
                {
                    Common.Log.Write($"{nameof(LicenseSignatureVersion)}: {LicenseSignatureVersion}; {nameof(CurrentLicenseSignatureVersion)}: {CurrentLicenseSignatureVersion}");
                }

                return null;
            }
        }

        /// <summary>
        /// Hides Products on LicenseInfo, then lets the version 0 and version 1 steps add their
        /// ignores to the same overrides object.
        /// </summary>
        private XmlAttributeOverrides GetOverridesForLegacySerialization()
        {
            var overrides = new XmlAttributeOverrides();
            var licenseProductInfoIgnoreAllAttributes = new XmlAttributes { XmlIgnore = true }; // ignores all serialization attributes
            licenseProductInfoIgnoreAllAttributes.XmlElements.Add(new XmlElementAttribute("Products"));
            overrides.Add(typeof(LicenseInfo), "Products", licenseProductInfoIgnoreAllAttributes);

            return GetOverridesForVersion0Serialization(overrides);
        }

        /// <summary>
        /// Hides IsNotDemo on products and LicenseSignatureVersion on the license, then passes the
        /// same object on to the version 1 step.
        /// </summary>
        private XmlAttributeOverrides GetOverridesForVersion0Serialization(XmlAttributeOverrides overrides = null)
        {
            if (overrides is null)
            {
                overrides = new XmlAttributeOverrides();
            }

            var licensePropertyIgnoringFullProductAttributes = new XmlAttributes { XmlIgnore = true }; // for IsNotDemo
            licensePropertyIgnoringFullProductAttributes.XmlElements.Add(new XmlElementAttribute("IsNotDemo"));
            overrides.Add(typeof(LicenseProductInfo), "IsNotDemo", licensePropertyIgnoringFullProductAttributes);

            var licenseIgnoredPropertyAttributes = new XmlAttributes { XmlIgnore = true }; // ignores all serialization attributes
            licenseIgnoredPropertyAttributes.XmlElements.Add(new XmlElementAttribute("LicenseSignatureVersion"));
            overrides.Add(typeof(LicenseInfo), "LicenseSignatureVersion", licenseIgnoredPropertyAttributes);

            return GetOverridesForVersion1Serialization(overrides);
        }

        /// <summary>
        /// The final step of the chain; each step registers a different type and member pair, so
        /// the chained object holds every ignore once.
        /// </summary>
        private XmlAttributeOverrides GetOverridesForVersion1Serialization(XmlAttributeOverrides overrides = null)
        {
            if (overrides is null)
            {
                overrides = new XmlAttributeOverrides();
            }

            var licenseIgnoredPropertyAttributes = new XmlAttributes { XmlIgnore = true }; // ignores the new AdditionalApiUsers attribute since it's not supported in version 0 or 1 licenses
            licenseIgnoredPropertyAttributes.XmlElements.Add(new XmlElementAttribute("AdditionalApiUsers"));
            overrides.Add(typeof(LicenseProductInfo), "AdditionalApiUsers", licenseIgnoredPropertyAttributes);

            return overrides;
        }

        /// <summary>
        /// A null product list logs no products; each product's block is preceded by a "-" line.
        /// </summary>
        public override string LogInfo()
        {
            var result = new StringBuilder();
            result.AppendLine("LicenseInfo");
            result.AppendLine($"{nameof(LicenseSignatureVersion)} = {LicenseSignatureVersion}; ");
            result.AppendLine(base.LogInfo());
            foreach (var e in Products ?? new List<LicenseProductInfo>())
            {
                result.AppendLine("-");
                result.AppendLine(e.LogInfo());
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// Fields of the earlier license form; LicenseInfo inherits them, so they serialize in every
    /// version.
    /// </summary>
    [System.Serializable]
    public class LicenseInfoLegacy
    {
        public string CompanyName { get; set; }

        public string CompanyLocation { get; set; }

        public string InstallationId { get; set; }

        public string ExpirationDate { get; set; }

        public int ToolCribInstancesMaximum { get; set; }

        public bool AdvancedFeaturesAllowed { get; set; }

        public string Signature { get; set; }

        public virtual string LogInfo()
        {
            var result = new StringBuilder();
            result.AppendLine("CompanyName = " + CompanyName + "; ");
            result.AppendLine("CompanyLocation = " + CompanyLocation + "; ");
            result.AppendLine("InstallationId = " + InstallationId + "; ");
            result.AppendLine("ExpirationDate = " + ExpirationDate + "; ");

            // DEPRECATED (2018.03.19): ToolCribInstancesMaximum not used after transition to v7.0
            result.AppendLine($"{nameof(ToolCribInstancesMaximum)} = {ToolCribInstancesMaximum}; ");

            // DEPRECATED (2018.03.19): AdvancedFeaturesAllowed not used after transition to v7.0
            result.AppendLine($"{nameof(AdvancedFeaturesAllowed)} = {AdvancedFeaturesAllowed}; ");

            // Only the presence of the signature is logged, never its value.
            if (!string.IsNullOrEmpty(Signature))
            {
                result.AppendLine("Signature present");
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// One purchased product entry within a license; its date decides its expired and demo-expired
    /// state.
    /// </summary>
    [System.Serializable]
    public class LicenseProductInfo
    {
        /// <summary>
        /// Backing value for SupportExpirationDate; the getter fills it when it is blank.
        /// </summary>
        private string mSupportExpirationDate;

        public bool IsNotDemo { get; set; }

        public string PartNumber { get; set; }

        public string Description { get; set; }

        public string BaseProductKey { get; set; } // product key of license to which this one is linked e.g. standalone TJM does not have its own ToolCrib keys but runs with ToolCrib keys

        public bool AllowServiceInstallation { get; set; } // TJM

        public bool AllowSmartDevices { get; set; } // TJMw

        /// <summary>
        /// The XML element keeps the name AllowAdvancedFeatures while code uses AllowCustomerApi.
        /// </summary>
        [XmlElement("AllowAdvancedFeatures")] // for legacy enforced API usage by control and software add-in modules; not requiring "Advanced" features is a legacy issue
        public bool AllowCustomerApi { get; set; } // customer Web API/OPC UA

        public int NumberOfToolCribInstances { get; set; }

        public int NumberOfToolCribSeats { get; set; } // DEPRECATED (2021.09.30): Never assigned to a product number; no longer a project requirement

        public int AdditionalApiUsers { get; set; }

        /// <summary>
        /// Shared by parsing, validation and the default date in SupportExpirationDate, so stored
        /// and parsed dates stay in one form.
        /// </summary>
        public static string ExpirationDateFormat => "yyyy-MM-dd";

        /// <summary>
        /// Throws on a null string or one that does not match the format exactly.
        /// </summary>
        public static System.DateTime ExpirationDateParse(string expirationDate)
        {
            return System.DateTime.ParseExact(expirationDate, ExpirationDateFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Non-throwing variant used by validation; it returns false for null or badly formatted
        /// input.
        /// </summary>
        public static bool ExpirationDateTryParse(string expirationDate, out System.DateTime result)
        {
            return System.DateTime.TryParseExact(expirationDate, ExpirationDateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result);
        }

        /// <summary>
        /// Reading a blank or whitespace-only value stores the computed default, so later reads,
        /// logging and serialization all see that same date.
        /// </summary>
        public string SupportExpirationDate
        {
            // when no date is set, it defaults to one year from now
            get { return string.IsNullOrWhiteSpace(mSupportExpirationDate) ? (mSupportExpirationDate = System.DateTime.Now.AddYears(1).ToString(ExpirationDateFormat)) : mSupportExpirationDate; }
            set { mSupportExpirationDate = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the support expiration date has passed.
        /// </summary>
        [XmlIgnore]
        public bool IsExpired => (LicenseProductInfo.ExpirationDateParse(SupportExpirationDate).AddDays(1) < System.DateTime.Now.Date);

        /// <summary>
        /// Gets a value indicating whether this is a demo product whose support expiration date has passed.
        /// </summary>
        [XmlIgnore]
        public bool IsDemoExpired => !IsNotDemo && LicenseProductInfo.ExpirationDateParse(SupportExpirationDate).AddDays(1) < System.DateTime.Now.Date;

        /// <summary>
        /// Reading SupportExpirationDate here can fill a blank date as a side effect.
        /// </summary>
        public virtual string LogInfo()
        {
            var result = new StringBuilder();
            result.AppendLine($"{nameof(IsNotDemo)} = {IsNotDemo}; ");
            result.AppendLine("PartNumber = " + PartNumber + "; ");
            result.AppendLine("Description = " + Description + "; ");
            result.AppendLine("BaseProductKey = " + BaseProductKey + "; ");
            result.AppendLine($"{nameof(AllowServiceInstallation)} = {AllowServiceInstallation}; ");
            result.AppendLine($"{nameof(AllowSmartDevices)} = {AllowSmartDevices}; ");
            result.AppendLine($"{nameof(AllowCustomerApi)} = {AllowCustomerApi}; ");
            result.AppendLine($"{nameof(NumberOfToolCribInstances)} = {NumberOfToolCribInstances}; ");
            result.AppendLine($"{nameof(NumberOfToolCribSeats)} = {NumberOfToolCribSeats}; ");
            result.AppendLine($"{nameof(AdditionalApiUsers)} = {AdditionalApiUsers}; ");
            result.AppendLine("SupportExpirationDate = " + SupportExpirationDate + "; ");
            return result.ToString();
        }
    }
}
