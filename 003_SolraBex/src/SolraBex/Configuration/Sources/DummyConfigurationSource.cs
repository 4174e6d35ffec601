/*
 * A test-only source and target that never yields a value and discards every write, so no item
 * resolves through it.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SolraBex.Configuration.Sources
{
    public class DummyConfigurationSource : ConfigurationSource, ConfigurationTarget
    {
        public DummyConfigurationSource()
            : base("DummySource", ConfigurableOption.TestOnly)
        {
        }

        public override Action UpdateConfiguration
        {
            get;
            set;
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            return null;
        }

        /// <summary>
        /// Writes are dropped and UpdateConfiguration is not raised.
        /// </summary>
        public void SetValue(IConfigurable item, JToken value)
        {
            // Nothing
        }
    }
}
