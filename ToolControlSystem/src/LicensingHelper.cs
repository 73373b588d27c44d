/*
 * Checks license signatures, validates license fields into localized error messages, and converts
 * licenses to and from XML. Verification clears Signature, serializes the license with the
 * version-specific overrides from LicenseInfo, and encodes the text as UTF-16. It then checks an
 * RSA signature over its SHA-512 hash against the embedded public key. Line endings are turned
 * into CRLF off Windows so the signed text is the same on every platform. Validation gathers every
 * problem rather than stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ToolControlSystem.LocalizedText;
using System.Runtime.InteropServices;

namespace ToolControlSystem
{
    /// <summary>
    /// Extension and helper methods for LicenseInfo and LicenseProductInfo.
    /// </summary>
    public static class LicensingHelper
    {
        // public RSA key (exponent and modulus only) used to verify license signatures
        private const string PUBLIC_KEY_STRING = @"<?xml version=""1.0"" encoding=""utf-16""?>
<RSAParameters xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <Exponent>AQAB</Exponent>
  <Modulus>xTwWlbFYl/os9E9+UMOIIqnJ0tz0Uhr5lhn+0WlTpQ61q8kaiVAxHPlng0jww7WxsV5Qh1TJUBXC5Au/G3AYWVBqxTA0yx0/XBjd3QbHfIPE8G545thJo87b5J+I3d1S6V4FA7LTjxfEsG28d8tBAkc2f/+ol7WG6IDde1Ma+JsZKCUkp+MB2YJB96pikDL2RUouQ7Wwnjxr/oh43lCVoHTvbyqXiazKJJCk/II68fuFbmZGhsH/gRhbwZdkD8sA02qCNts4cFBCYjrCydBTJUuNj7UiwLOP0XQkWynTuDO8E6E1QE7AH6MeD1xq7RHPePZn8q4c3w6ajclGH4g4hQ==</Modulus>
</RSAParameters>";

        /// <summary>
        /// Eight segments of five characters make 40 characters; seven hyphens between them bring
        /// the total to 47.
        /// </summary>
        public const int INSTALLATION_ID_EXPECTED_LENGTH_WITH_SEPARATORS = 47;
        public const int INSTALLATION_ID_EXPECTED_LENGTH = 40;
        public const int INSTALLATION_ID_EXPECTED_SEGMENT_COUNT = 8;
        public const int INSTALLATION_ID_SECTION_SIZE = 5;

        /// <summary>
        /// Returns false for a null license or a missing signature, without attempting
        /// verification.
        /// </summary>
        public static bool VerifyLicenseSignature(LicenseInfo license)
        {
            if (license?.Signature is null)
            {
                return false;
            }

            var signature = license.Signature;
            // The signature covers the XML without the Signature element, so it is cleared before
            // serializing and put back afterwards.
            license.Signature = null;

            // ToXmlString applies the version overrides, so elements that the license's scheme
            // lacked are left out of the text being checked.
            var result = VerifySignature(license.ToXmlString(), signature);
            license.Signature = signature;
            return result;
        }

        private static bool VerifySignature(string data, string signature)
        {
            // convert the data string into bytes
            var encoder = new UnicodeEncoding();
            // UnicodeEncoding produces UTF-16 little-endian bytes; the signer must have hashed the
            // same byte form.
            var dataBytes = encoder.GetBytes(data);

            // convert the signature string into bytes
            var signatureBytes = Convert.FromBase64String(signature);

            // create a new public-only RSA object and use it to verify the data
            RSAParameters publicKey;
            using (var stringReader = new StringReader(PUBLIC_KEY_STRING))
            {
                var serializer = new XmlSerializer(typeof(RSAParameters));
                // The public key is deserialized from its XML form on every verification.
                publicKey = (RSAParameters)serializer.Deserialize(stringReader);
            }

            var provider = new RSACryptoServiceProvider();
            provider.ImportParameters(publicKey);
            // Hashes the data with SHA-512 and returns false on any mismatch.
            return provider.VerifyData(dataBytes, new SHA512CryptoServiceProvider(), signatureBytes);
        }

        /// <summary>
        /// Characters rejected in every free-text license field.
        /// </summary>
        private static readonly char[] mForbiddenChars = @"<>&"";=".ToCharArray();

        private static string InvalidCharacterDetailErrorString()
        {
            // Lists the forbidden characters separated by spaces, followed by the localized
            // "invalid" text.
            return string.Join(" ", mForbiddenChars) + " " + GUIStrings.Invalid;
        }

        /// <summary>
        /// An empty result means the license passed; messages come in field order, with product
        /// messages last.
        /// </summary>
        public static List<string> Validate(this LicenseInfo licenseInfo)
        {
            var errorMessages = new List<string>();
            if (string.IsNullOrWhiteSpace(licenseInfo.CompanyName))
            {
                errorMessages.Add(GUIStrings.Company + " (" + GUIStrings.Name + "): " + GUIStrings.CannotBeBlank);
            }
            else if (licenseInfo.CompanyName.IndexOfAny(mForbiddenChars) >= 0)
            {
                errorMessages.Add(GUIStrings.Company + " (" + GUIStrings.Name + "): " + InvalidCharacterDetailErrorString());
            }

            if (string.IsNullOrWhiteSpace(licenseInfo.CompanyLocation))
            {
                errorMessages.Add(GUIStrings.Company + " (" + GUIStrings.Location + "): " + GUIStrings.CannotBeBlank);
            }
            else if (licenseInfo.CompanyLocation.IndexOfAny(mForbiddenChars) >= 0)
            {
                errorMessages.Add(GUIStrings.Company + " (" + GUIStrings.Location + "): " + InvalidCharacterDetailErrorString());
            }

            errorMessages.AddRange(ValidateInstallationId(licenseInfo.InstallationId));

            // DEPRECATED (2018.03.19): ToolCribInstancesMaximum not used after transition to v7.0
            if (licenseInfo.ToolCribInstancesMaximum != 0)
            {
                // Any nonzero legacy maximum is rejected, so new licenses must grant instances
                // through products.
                errorMessages.Add(GUIStrings.ToolCribInstancesMaximum + ": " + GUIStrings.InvalidParameter);
            }

            // DEPRECATED (2018.03.19): ExpirationDate used for demo only, not v7.0 and beyond
            if (licenseInfo.ExpirationDate is object)
            {
                // Any non-null value, even an empty string, is rejected because it would make the
                // license legacy.
                errorMessages.Add(GUIStrings.ExpirationDate + ": " + GUIStrings.InvalidParameter);
            }

            // A null product list adds no messages.
            licenseInfo.Products?.ForEach(p => errorMessages.AddRange(p.Validate()));
            return errorMessages;
        }

        public static List<string> Validate(this LicenseProductInfo licenseProductInfo)
        {
            var errorMessages = new List<string>();

            if (string.IsNullOrWhiteSpace(licenseProductInfo.PartNumber))
            {
                errorMessages.Add(GUIStrings.PartNumber + ": " + GUIStrings.CannotBeBlank);
            }
            else if (licenseProductInfo.PartNumber.IndexOfAny(mForbiddenChars) >= 0)
            {
                errorMessages.Add(GUIStrings.PartNumber + ": " + InvalidCharacterDetailErrorString());
            }

            if (string.IsNullOrWhiteSpace(licenseProductInfo.Description))
            {
                errorMessages.Add(GUIStrings.Description + ": " + GUIStrings.CannotBeBlank);
            }
            else if (licenseProductInfo.Description.IndexOfAny(mForbiddenChars) >= 0)
            {
                errorMessages.Add(GUIStrings.Description + ": " + InvalidCharacterDetailErrorString());
            }

            // Reading SupportExpirationDate replaces a blank value with a date one year ahead, so
            // this check can change the product.
            if (licenseProductInfo.SupportExpirationDate is null)
            {
                errorMessages.Add(GUIStrings.ExpirationDate + ": " + GUIStrings.CannotBeBlank);
            }
            else if (!LicenseProductInfo.ExpirationDateTryParse(licenseProductInfo.SupportExpirationDate, out _))
            {
                errorMessages.Add(GUIStrings.ExpirationDate + ": " + GUIStrings.InvalidParameter);
            }
            else if (licenseProductInfo.SupportExpirationDate.IndexOfAny(mForbiddenChars) >= 0)
            {
                errorMessages.Add(GUIStrings.ExpirationDate + ": " + InvalidCharacterDetailErrorString());
            }

            // BaseProductKey is optional; only a present value is checked for forbidden
            // characters.
            if (licenseProductInfo.BaseProductKey != null && licenseProductInfo.BaseProductKey.IndexOfAny(mForbiddenChars) >= 0)
            {
                errorMessages.Add($"{nameof(licenseProductInfo.BaseProductKey)}: {InvalidCharacterDetailErrorString()}");
            }

            // Zero is allowed; only negative counts are rejected.
            if (licenseProductInfo.NumberOfToolCribInstances < 0)
            {
                errorMessages.Add(GUIStrings.ToolCrib + " (" + GUIStrings.Instances + "): " + GUIStrings.InvalidParameter);
            }

            if (licenseProductInfo.NumberOfToolCribSeats < 0)
            {
                errorMessages.Add(GUIStrings.ToolCribSeat + ": " + GUIStrings.InvalidParameter);
            }

            return errorMessages;
        }

        /// <summary>
        /// Reports at most one format message. Example: eight groups of five uppercase hex digits
        /// joined by hyphens pass, but the same text in lowercase fails the final pattern.
        /// </summary>
        public static List<string> ValidateInstallationId(string installationId)
        {
            var errorMessages = new List<string>();
            if (string.IsNullOrWhiteSpace(installationId))
            {
                errorMessages.Add(GUIStrings.InstallationId + ": " + GUIStrings.CannotBeBlank);
            }
            else
            {
                if (installationId.Length != INSTALLATION_ID_EXPECTED_LENGTH_WITH_SEPARATORS)
                {
                    errorMessages.Add(GUIStrings.InstallationId + ": " + GUIStrings.InvalidParameter);
                }
                else if (installationId.Split('-').Length != INSTALLATION_ID_EXPECTED_SEGMENT_COUNT)
                {
                    errorMessages.Add(GUIStrings.InstallationId + ": " + GUIStrings.InvalidParameter);
                }
                else if (installationId.Split('-').Any(s => s.Length != INSTALLATION_ID_SECTION_SIZE))
                {
                    errorMessages.Add(GUIStrings.InstallationId + ": " + GUIStrings.InvalidParameter);
                }
                else if (!Regex.IsMatch(installationId, @"^[0-9A-F-]+$"))
                {
                    errorMessages.Add(GUIStrings.InstallationId + ": " + GUIStrings.InvalidParameter);
                }
            }

            return errorMessages;
        }

        public static string ToXmlString(this LicenseInfo licenseInfo)
        {
            using (StringWriter jobWriter = new StringWriter())
            {
                // Uses the runtime type and the version overrides; for the current version the
                // overrides are null.
                var s = new XmlSerializer(licenseInfo.GetType(), licenseInfo.GetOverridesForSerialization());
                s.Serialize(jobWriter, licenseInfo);
                // Off Windows the serializer writes "\n" line endings; these are widened to "\r\n"
                // so the text, and therefore the signed bytes, match Windows output.
                return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? jobWriter.ToString() : jobWriter.ToString().Replace("\n", "\r\n");
            }
        }

        public static LicenseInfo FromXmlString(this string licenseString)
        {
            // No overrides are used when reading, so every element present in the XML is read
            // whatever its version.
            var s = new XmlSerializer(typeof(LicenseInfo));
            using (StringReader jobReader = new StringReader(licenseString))
            {
                return (LicenseInfo)s.Deserialize(jobReader);
            }
        }

        // calculates the number of days that the license has remaining (or has passed when it's negative)
        public static int DaysUntilExpiration(this LicenseInfo licenseInfo, DateTime date)
        {
            // Example: expiration day D and a date of D at midnight give (D+1) - D = 1; a date of
            // D+1 at noon gives 0.5, which truncates to 0.
            return (int)licenseInfo.ExpirationDateTime.AddDays(1).Subtract(date).TotalDays;
        }
    }
}
