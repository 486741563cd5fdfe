using System.Xml.Linq;

namespace LorreTro.CommonHelpers
{
    /// <summary>
    /// The service parameters of Configuration.xml: one child element of the root a parameter.
    /// </summary>
    public class SecurityManagerConfiguration
    {
        private readonly XDocument document;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityManagerConfiguration"/> class.
        /// </summary>
        /// <param name="document">The loaded configuration file.</param>
        public SecurityManagerConfiguration(XDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// Gets or sets the value of a parameter; null where the file has no such parameter.
        /// Setting a parameter the file lacks adds it.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        public string this[string name]
        {
            get
            {
                XElement parameter = document.Root.Element(name);
                return parameter == null ? null : parameter.Value;
            }
            set
            {
                document.Root.SetElementValue(name, value);
            }
        }

        /// <summary>
        /// Writes the parameters to a file.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        public void Save(string path)
        {
            document.Save(path);
        }
    }

    /// <summary>
    /// Reads the configuration files of the service.
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// Reads the service parameters from a Configuration.xml file.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <returns>The parameters of the file.</returns>
        public static SecurityManagerConfiguration GetSecurityManagerConfiguration(string path)
        {
            return new SecurityManagerConfiguration(XDocument.Load(path));
        }
    }
}
