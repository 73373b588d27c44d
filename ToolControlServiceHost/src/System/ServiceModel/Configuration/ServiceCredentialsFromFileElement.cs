/*
 * Exposes a WCF behavior extension element that reads the required location and credential
 * attributes from a behavior configuration. It turns them into a ServiceCredentialsFromFile
 * behavior, which loads the service certificate from that file. The generated extensions.config
 * registers this element under the name ServiceCredentialsFromFile.
 */
namespace System.ServiceModel.Configuration
{
    public class ServiceCredentialsFromFileElement
        : ServiceModel.Configuration.BehaviorExtensionElement
    {
        protected override object CreateBehavior()
        {
            return new ServiceModel.Description.ServiceCredentialsFromFile(this.Location, this.Credential);
        }

        public override Type BehaviorType
        {
            get { return typeof(ServiceModel.Description.ServiceCredentialsFromFile); }
        }

        [System.Configuration.ConfigurationProperty("location", IsRequired = true)]
        public string Location
        {
            get { return this["location"] as string; }
            set { this["location"] = value; }
        }

        [System.Configuration.ConfigurationProperty("credential", IsRequired = true)]
        public string Credential
        {
            get { return this["credential"] as string; }
            set { this["credential"] = value; }
        }
    }
}
