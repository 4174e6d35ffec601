using System;
using System.Reflection;

namespace SolraBex.Configuration
{
    /// <summary>
    /// The name an assembly's settings are grouped under in an exported or remote configuration
    /// file.
    /// </summary>
    public class ModuleName
    {
        public ModuleName(AssemblyName assemblyName)
        {
            if (string.IsNullOrEmpty(assemblyName.Name))
            {
                throw new ArgumentException("assembly has no name", nameof(assemblyName));
            }

            Name = assemblyName.Name;
        }

        public string Name { get; private set; }
    }
}
