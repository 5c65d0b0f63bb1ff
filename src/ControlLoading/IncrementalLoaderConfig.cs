/*
 * Maps the IncrementalLoaderSettings section, whose handler element supplies the file extension
 * that IncrementalLoader substitutes for ".aspx" in callback URLs.
 */
using System.Configuration;

namespace ControlLoading
{
    internal class IncrementalLoaderConfig : ConfigurationSection
    {
        [ConfigurationProperty("handler")]
        internal IncrementalHandlerConfig Handler
        {
            get { return (IncrementalHandlerConfig)base["handler"]; }
        }
    }

    internal class IncrementalHandlerConfig : ConfigurationElement
    {
        /// <summary>
        /// A handler element without this attribute fails configuration validation.
        /// </summary>
        [ConfigurationProperty("extension", IsRequired = true)]
        internal string Extension
        {
            get { return (string)base["extension"]; }
        }
    }
}
