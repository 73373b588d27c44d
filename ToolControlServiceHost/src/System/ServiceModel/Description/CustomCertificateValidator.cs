/*
 * Accepts a client certificate only when it equals one fixed certificate given at construction.
 * ServiceCredentialsFromFile passes in its own service certificate, so clients must present that
 * same certificate.
 */
namespace System.ServiceModel.Description
{
    using System.IdentityModel.Selectors;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;

    public class CustomCertificateValidator : X509CertificateValidator
    {
        public CustomCertificateValidator(X509Certificate2 validCert)
        {
            ValidCertificate = validCert;
        }

        public X509Certificate2 ValidCertificate { get; set; }

        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            // X509Certificate.Equals compares issuer and serial number; a null ValidCertificate
            // never matches, so every call then throws.
            if (certificate.Equals(ValidCertificate))
            {
                return;
            }

            throw new SecurityException("The provided certificate does not match!");
        }
    }
}
