/*
 * ConfigurationValue pairs a JSON token with the source that produced it. ConfigurationSource is
 * the base for the providers that ConfigurableManager queries in order. The manager also drives a
 * source through its InitTask and UpdateConfiguration members.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolraBex.Diagnostics.Logging;


namespace SolraBex.Configuration
{
    public class ConfigurationValue
    {
        private readonly JToken _value;

        public ConfigurationValue(ConfigurationSource source, JToken value)
        {
            this.Source = source;
            _value = value;
        }

        public ConfigurationSource Source { get; private set; }

        public T AsType<T>()
        {
            // Json.NET performs the conversion, which throws if the token cannot become T.
            return _value.ToObject<T>();
        }

        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                ConfigurationValue cv = obj as ConfigurationValue;

                if (cv != null)
                {
                    return this.Equals(cv);
                }
            }
            return false;
        }

        public bool Equals(ConfigurationValue other)
        {
            // Both values must come from the same source instance as well as have equal tokens.
            if (other != null && this.Source == other.Source && _value.Equals(other._value))
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode() ^ this.Source.GetHashCode();
        }
    }

    /// <summary>
    /// Represents a abstract generic configuration value provider.
    /// </summary>
    public abstract class ConfigurationSource
    {
        public ConfigurationSource(string name, ConfigurableOption options)
        {
            this.Name = name;
            this.Options = options;
            // InitTask starts already completed, so AddSource's Wait returns at once unless a
            // subclass replaces the task.
            TaskCompletionSource<object> completion = new TaskCompletionSource<object>();
            completion.SetResult(null);
            this.InitTask = completion.Task;
        }

        public Task InitTask { get; protected set; }
        public string Name { get; private set; }
        public ConfigurableOption Options { get; private set; }

        public abstract ConfigurationValue GetValue(IConfigurable item);

        /// <summary>
        /// The manager sets this to a callback that bumps Version for the source's scope and clears
        /// it when that scope is disposed.
        /// </summary>
        public abstract Action UpdateConfiguration { get; set; }
    }
}
