/*
 * Builds WCF service credentials from a certificate file whose password is stored encrypted. The
 * constructor loads the certificate, installs it as the service certificate, and switches client
 * certificate checks to a CustomCertificateValidator holding that same certificate. CloneCore
 * repeats the whole load from the stored file name and credential rather than copying the loaded
 * certificate.
 */
namespace System.ServiceModel.Description
{
    using System.Security;
    using System.ServiceModel.Security;
    using System.Security.Cryptography.X509Certificates;
    using Common;

    public class ServiceCredentialsFromFile : ServiceCredentials
    {
        private readonly string mCertificateFileName;
        private readonly string mCredentialAccess;

        public ServiceCredentialsFromFile(string fileName, string credentialAccess)
        {
            mCertificateFileName = fileName;
            mCredentialAccess = credentialAccess;

            // Must run before the validator is built below, because the validator captures this
            // certificate.
            ServiceCertificate.Certificate = GetCertificateFromFile(fileName, credentialAccess);

            ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            ClientCertificate.Authentication.CustomCertificateValidator =
                new CustomCertificateValidator(ServiceCertificate.Certificate);
        }

        private static X509Certificate2 GetCertificateFromFile(string fileName, string credential)
        {
            // Reference: https://msdn.microsoft.com/en-us/library/bb648656.aspx
            using (X509Certificate2 x509 =
                new X509Certificate2(
                    fileName,
                    Encryption.LegacyDesDecrypt(credential),
                    X509KeyStorageFlags.Exportable | // allow export outside of NCrypt/CAPI (needed for Thumbprint)
                    X509KeyStorageFlags.UserKeySet |
                    X509KeyStorageFlags.EphemeralKeySet))
            {
                // Exporting to PFX and loading the bytes again yields a certificate that does not
                // depend on the first instance, which the using block disposes on return. If the
                // load with a null password fails, the same export is loaded again with the
                // single-argument constructor.
                try
                {
                    return new X509Certificate2(x509.Export(X509ContentType.Pfx), (string) null);
                }
                catch (Exception ex)
                {
                    Log.Write("Initial certificate load failed, will retry: " + ex.Message);
                    return new X509Certificate2(x509.Export(X509ContentType.Pfx));
                }
            }
        }

        protected override ServiceCredentials CloneCore()
        {
            return new ServiceCredentialsFromFile(mCertificateFileName, mCredentialAccess);
        }
    }
}
