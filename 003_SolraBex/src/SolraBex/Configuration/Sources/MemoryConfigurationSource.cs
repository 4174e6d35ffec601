/*
 * Keeps user-level configuration in an in-memory dictionary, storing each value as a string and
 * raising UpdateConfiguration after each write.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SolraBex.Configuration.Sources
{
    public class MemoryConfigurationSource : ConfigurationSource, ConfigurationTarget
    {
        /// <summary>
        /// Keyed by the IConfigurable object itself, so lookups rely on that type's equality. The
        /// contents last only as long as this instance.
        /// </summary>
        private Dictionary<IConfigurable, string> _config = new Dictionary<IConfigurable,string>();

        public MemoryConfigurationSource()
            : base("MemoryConfigurationSource", ConfigurableOption.User)
        {

        }

        /// <summary>
        /// Will be triggered when a source notifies a configuration update
        /// </summary>
        public override Action UpdateConfiguration
        {
            get;
            set;
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            // A stored string comes back as a string JValue whatever type the original token had;
            // an unset item gives null.
            return _config.ContainsKey(item) ?
                new ConfigurationValue(this, new JValue(_config[item])) :
                null;
        }

        public void SetValue(IConfigurable item, JToken value)
        {
            _config[item] = value.ToObject<string>();

            if (UpdateConfiguration != null)
                UpdateConfiguration();
        }
    }
}
