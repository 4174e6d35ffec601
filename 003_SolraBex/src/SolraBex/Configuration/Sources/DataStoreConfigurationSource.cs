/*
 * Reads and writes configuration items as strings in an IDataStore, under each item's
 * DataStoreKey. Every instance write raises UpdateConfiguration. The static helpers do the same
 * against any store passed in, but without notifying.
 */
using System;
using Platform.Diagnostics;
using Platform.Storage;
using Newtonsoft.Json.Linq;

namespace SolraBex.Configuration.Sources
{
    public class DataStoreConfigurationSource : ConfigurationSource, ConfigurationTarget
    {
        private IDataStore _dataStore;

        public DataStoreConfigurationSource(string name, IDataStore dataStore)
            : base(name, ConfigurableOption.UserOnly)
        {
            _dataStore = dataStore.IsNotNull("dataStore");
        }

        public override Action UpdateConfiguration
        {
            get;
            set;
        }

        public static object GetValue(IDataStore store, IConfigurable item)
        {
            return store.GetValue(item.DataStoreKey);
        }

        public static void SetValue(IDataStore store, IConfigurable item, JToken value)
        {
            var val = value.ToObject<string>();
            store.SetValue(item.DataStoreKey, val);
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            // The as-cast turns a missing or non-string stored value into null, so only string
            // data is returned, wrapped in a string JValue.
            var valueStr = _dataStore.GetValue(item.DataStoreKey) as string;
            if (valueStr != null)
                return new ConfigurationValue(this, new JValue(valueStr));
            return null;
        }

        public void SetValue(IConfigurable item, JToken value)
        {
            // Uses ToString, so a non-string token such as an object is stored as its JSON text,
            // while the static SetValue above converts with ToObject<string>.
            _dataStore.SetValue(item.DataStoreKey, value.ToString());
            if (UpdateConfiguration != null)
                UpdateConfiguration();
        }
    }
}
