/*
 * Represents one named setting whose value comes from ConfigurableManager when it supplies one,
 * and otherwise from a lazy value or a fixed default. The key and options come from the field the
 * constructor expression points at. Value caches its result and reloads only when
 * ConfigurableManager.IsVersionUpdated reports a change since the last load.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Platform;

namespace SolraBex.Configuration
{
    public class Configurable<T> : IConfigurable
    {
        public Configurable(Expression<Func<Configurable<T>>> member, T defaultValue, string[] usage = null) : this(member, usage)
        {
            DefaultValue = defaultValue;
        }

        /// <summary>
        /// With this overload DefaultValue stays default(T); the fallback is LazyValue, which is
        /// evaluated on the first refresh that finds no managed value.
        /// </summary>
        public Configurable(Expression<Func<Configurable<T>>> member, Lazy<T> lazyValue, string[] usage = null) : this(member, usage)
        {
            LazyValue = lazyValue;
        }

        private Configurable(Expression<Func<Configurable<T>>> member, string[] usage = null)
        {
            _lastVersion = ConfigurableManager.InvalidVersion;
            // The expression must be a plain member access such as "() => Build". Any other body
            // leaves _member null, and building Key below then throws.
            _member      = member.Body as MemberExpression;

            // Uses the declaring type's short name, unlike Key, which uses the full name. For
            // ClientInfo.Build this is "ClientInfo", the platform separator, then "Build".
            _dataStoreKey = new Lazy<string>(() => $"{ValueNameSpace.Name}{Platform.Environment.DataStoreKeySeparator}{ValueName}",
                                             LazyThreadSafetyMode.PublicationOnly);
            // The namespace keeps apart settings of classes that share a name, such as the two
            // NetworkDetectors.
            Key           = _member.Member.DeclaringType.FullName + "." + _member.Member.Name;
            Usage         = usage;

            var attribs = _member.Member.GetCustomAttributes(typeof(ConfigurableOptionsAttribute), false).ToArray();
            Options = ToOptions(attribs);

            // A field-level attribute wins; the declaring class's attribute applies only when the
            // field has none, and TestOnly applies when neither does.
            if (Options == ConfigurableOption.None)
            {
                attribs = _member.Member.DeclaringType.GetTypeInfo().GetCustomAttributes(typeof(ConfigurableOptionsAttribute), false).ToArray();
                Options = ToOptions(attribs);
            }

            if (Options == ConfigurableOption.None)
            {
                Options = ConfigurableOption.TestOnly;
            }

            ConfigurableManager.VerifyConfigurable(Key);
        }

        public string DataStoreKey
        {
            get { return _dataStoreKey.Value; }
        }

        public T DefaultValue { get; private set; }

        public JToken JsonValue
        {
            get
            {
                // A null value is serialized as an explicit JSON null instead of calling
                // JToken.FromObject(null).
                return (Value != null) ? JToken.FromObject(Value) : new JValue((object)null);
            }
        }

        public string Key { get; private set; }

        public object ObjectValue { get { return Value; } }

        public Lazy<T> LazyValue { get; private set; }

        public ConfigurableOption Options { get; private set; }

        public string[] Usage { get; private set; }

        /// <summary>
        /// Reading Value may trigger UpdateValue; _lastVersion is advanced only after the reload,
        /// so the next read skips it until the manager's version changes again.
        /// </summary>
        public T Value
        {
            get
            {
                int version;
                if (ConfigurableManager.IsVersionUpdated(_lastVersion, out version))
                {
                    UpdateValue();
                    _lastVersion = version;
                }

                return _value;
            }
        }

        public string ValueName       { get { return (_member != null) ? _member.Member.Name : null; } }

        public Type   ValueNameSpace  { get { return (_member != null) ? _member.Member.DeclaringType : null; } }

        private ConfigurableOption ToOptions(object[] attribs)
        {
            var options = ConfigurableOption.None;

            // Only a single attribute counts; with none the result is None, which makes the caller
            // try the next fallback.
            if (attribs != null && attribs.Length == 1)
            {
                options = ((ConfigurableOptionsAttribute) attribs[0]).Options;
            }

            return options;
        }

        private void UpdateValue()
        {
            // A non-null managed value always takes precedence over LazyValue and DefaultValue.
            var val = ConfigurableManager.GetValue(this);

            if (val != null)
            {
                _value = val.AsType<T>();
                _source = val.Source;
            }
            else
            {
                if (LazyValue != null)
                {
                    _value        = LazyValue.Value;
                }
                else
                {
                    _value        = DefaultValue;
                }
            }
        }

        private Lazy<string>            _dataStoreKey;

        private int                     _lastVersion;

        private MemberExpression        _member;

        private ConfigurationSource     _source;

        private T                       _value;

    }
}
