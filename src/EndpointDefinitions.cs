/*
 * Holds the base and sub paths of four service endpoints and saves or loads them as XML with
 * XmlSerializer. The parameterless constructor fills in default endpoints. Because XmlSerializer
 * runs that constructor before it reads the file, a service element missing from the file keeps
 * its default.
 */
using System.Xml.Serialization;
using System.IO;

namespace InstallWizard
{
    public class EndpointDefinitions
    {
        public Service IdentitiyServiceAuth;
        public Service IdentitiyService;
        public Service LicenseService;
        public Service SoftwareService;

        /// <summary>
        /// Relative paths resolve against the current working directory, and an existing file is
        /// overwritten.
        /// </summary>
        public bool ToXml(string path = "EndpointDefinitions.xml")
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EndpointDefinitions));
                TextWriter writer = new StreamWriter(path);

                serializer.Serialize(writer, this);
                writer.Close();

                return true;
            }
            catch
            {
                // Swallows every error, so callers only see false.
                return false;
            }
        }

        /// <summary>
        /// Unlike ToXml, this throws when the file is missing or its content cannot be
        /// deserialized.
        /// </summary>
        public static EndpointDefinitions FromXml(string path = "EndpointDefinitions.xml")
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(EndpointDefinitions));
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                return (EndpointDefinitions)deserializer.Deserialize(fs);
            }
        }

        /// <summary>
        /// XmlSerializer requires this public parameterless constructor.
        /// </summary>
        public EndpointDefinitions()
        {
            // No SubPath is set here, so it stays null.
            IdentitiyServiceAuth = new Service { BasePath = "https://identity-dev.example" };
            IdentitiyService = new Service { BasePath = "https://identity-dev.example", SubPath = "/api" };
            LicenseService = new Service { BasePath = "https://license-dev.example", SubPath = "/api" };
            SoftwareService = new Service { BasePath = "https://software-release-dev.example", SubPath = "/api" };
            
        }
    }
}
