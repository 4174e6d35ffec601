/*
 * Marks a field or class with the ConfigurableOption flags that Configurable reads, with field
 * marks taking precedence over class marks.
 */
using System;

namespace SolraBex.Configuration
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public class ConfigurableOptionsAttribute : Attribute
    {
        public ConfigurableOptionsAttribute(ConfigurableOption options)
        {
            Options = options;
        }

        public ConfigurableOption Options { get; private set; }

    }
}
