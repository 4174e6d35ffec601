/*
 * Keeps a stack of configuration source scopes and answers value lookups from the innermost one.
 * Initialize pushes a scope and returns it as an IDisposable. Disposing that scope detaches the
 * sources added to it and pops it. AddSource puts a source at the front of the current scope,
 * waits for it to initialise and bumps Version. GetValue returns the first matching source's
 * value, and callers compare their last seen Version through IsVersionUpdated to know when to
 * re-read. ExportConfigurables separately writes the current scalar values of attributed static
 * fields to a JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCLStorage;
using Platform.Diagnostics;

namespace SolraBex.Configuration
{
    public static class ConfigurableManager
    {
        /// <summary>
        /// Holds every key passed to VerifyConfigurable; keys are not removed when a scope is
        /// disposed.
        /// </summary>
        private static readonly HashSet<string> _keys = new HashSet<string>();
        /// <summary>
        /// Starts as the Empty sentinel, so AddSource fails until Initialize has pushed a real
        /// scope.
        /// </summary>
        private static SourceScope _scope = SourceScope.Empty;

        /// <summary>
        /// Always one less than Version, so a caller seeded with it gets true on its first
        /// IsVersionUpdated check; for example, Version 3 gives 2.
        /// </summary>
        public static int InvalidVersion { get { return Version - 1; } }
        public static bool IsVerifyingKeys { get; private set; }
        /// <summary>
        /// Incremented by AddSource, by each accepted source update callback and by each scope
        /// Dispose.
        /// </summary>
        public static int Version { get; private set; }

        public static void AddSource(ConfigurationSource source)
        {
            Require.AreNotEqual(_scope, SourceScope.Empty, nameof(_scope), "not initialized");

            // Verify unique names of sources in scope are we verifying
            if (IsVerifyingKeys && _scope.Sources.Find(s => s.Name.Equals(source.Name)) != null)
            {
                throw new InvalidOperationException("AddSource() duplicate Name=" + source.Name);
            }

            // Index 0 makes the newest source the first one GetValue consults, so it overrides
            // sources added earlier in the same scope.
            _scope.Sources.Insert(0, source);

            // The callback captures the scope the source joined, so a later update is accepted
            // only while that scope is still current or enclosing.
            var scope = _scope;
            source.UpdateConfiguration = () => UpdateConfigurables(scope);
            // Blocks until the source has loaded, so the Version bump below reflects its values.
            source.InitTask.Wait();

            UpdateConfigurables(_scope);
        }

        /// <summary>
        /// Being async void, this returns at its first pending await and the caller cannot await
        /// the file write or observe its failure.
        /// </summary>
        public static async void ExportConfigurables(IEnumerable<AssemblyName> assemblyNames, ConfigurableOption option, string path, string[] headers = null)
        {
            JObject exported = new JObject();

            foreach (AssemblyName assemblyName in assemblyNames)
            {
                ModuleName module;
                try
                {
                    module = new ModuleName(assemblyName);
                }
                catch
                {
                    // Assemblies that ModuleName rejects are skipped entirely.
                    continue;
                }

                Assembly assembly = Assembly.Load(assemblyName);

                foreach (Type type in GetTypesByAttribute(assembly, typeof(ConfigurableOptionsAttribute)))
                {
                    foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.Public).Where(f => f.Attributes.HasFlag(FieldAttributes.Public) && f.Attributes.HasFlag(FieldAttributes.Static)))
                    {
                        string valueText = null;

                        // Any failure here, such as a field that is not an IConfigurable or is
                        // null, silently leaves that field out.
                        try
                        {
                            IConfigurable c = (IConfigurable)f.GetValue(null);

                            // HasFlag requires every bit of option to be set on the item.
                            if (!c.Options.HasFlag(option))
                            {
                                continue;
                            }

                            object value = c.ObjectValue;

                            // Only these scalar types are exported as text, so Uri, TimeSpan and
                            // Dictionary values are left out.
                            if (value is string || value is Enum || value is int || value is double ||
                                value is float || value is long || value is short || value is byte)
                            {
                                valueText = value.ToString();
                            }
                        }
                        catch
                        {
                        }

                        if (valueText != null)
                        {
                            exported.Assign(new string[] { module.Name, type.Name, f.Name }, new JValue(valueText));
                        }
                    }
                }
            }

            JObject example = new JObject();

            if (headers != null)
            {
                // Headers, when given, are stored under the module name and module version path
                // beside the exported values.
                example.Assign(new[] { ClientInfo.ModuleName.Value, ClientInfo.ModuleVersion.Value }, new JArray(headers));
            }

            example.Assign(new string[] { ClientInfo.ModuleName.Value, ClientInfo.FeatureName.Value }, exported);

            string json = example.ToString();

            IFolder folder = await path.AsDirectoryAsync();

            // The file is named after the option, for example Remote.json, and an existing file is
            // replaced.
            string fileName = option.ToString() + ".json";
            IFile file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

            using (Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Sources are walked newest first and one is asked only if it shares at least one option
        /// bit with the item. The first non-null answer wins, and null is returned if none answers.
        /// </summary>
        public static ConfigurationValue GetValue(IConfigurable item)
        {
            ConfigurationValue value = null;

            foreach (ConfigurationSource source in _scope.Sources)
            {
                // Environment must match bits in Option of item
                if ((source.Options & item.Options) != 0)
                {
                    value = source.GetValue(item);

                    if (value != null)
                    {
                        break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Scopes nest and must be disposed innermost first, because Dispose restores the disposed
        /// scope's own parent as current. The new scope starts with no sources; those of the
        /// enclosing scope are not consulted by GetValue.
        /// </summary>
        public static IDisposable Initialize(bool verifyKeys = true)
        {
            _scope = new SourceScope(verifyKeys, _scope);

            return _scope;
        }

        /// <summary>
        /// For example, with last = 4 and Version = 5 this returns true and sets current to 5.
        /// </summary>
        public static bool IsVersionUpdated(int last, out int current)
        {
            bool reset = last != Version;

            current = Version;

            return reset;
        }

        /// <summary>
        /// A repeated key throws only while verification is on; otherwise the add is a no-op.
        /// </summary>
        public static void VerifyConfigurable(string key)
        {
            if (IsVerifyingKeys && _keys.Contains(key))
            {
                throw new InvalidOperationException("RegisterConfigurable() Duplicate Key=" + key);
            }

            _keys.Add(key);
        }

        private static IEnumerable<Type> GetTypesByAttribute(Assembly assembly, Type attribute)
        {
            foreach (TypeInfo type in assembly.DefinedTypes)
            {
                // Passing false means only attributes declared directly on the type count.
                if (type.GetCustomAttributes(attribute, false).Count() > 0)
                {
                    yield return type.AsType();
                }
            }
        }

        /// <summary>
        /// The cookie is the scope captured in AddSource; a stale scope throws instead of bumping
        /// Version.
        /// </summary>
        private static void UpdateConfigurables(object cookie)
        {
            if (_scope.IsUpdateAllowed(cookie))
            {
                Version++;
            }
            else
            {
                throw new InvalidOperationException("UpdateConfigurables() called with invalid scope");
            }
        }

        private class SourceScope : IDisposable
        {
            public List<ConfigurationSource> Sources = new List<ConfigurationSource>();

            private SourceScope _inner = Empty;
            private bool _verifyKeys;

            /// <summary>
            /// Empty's own _inner is null because the field is read while Empty is still being
            /// built; IsUpdateAllowed and Dispose both stop at Empty before reaching it.
            /// </summary>
            public static SourceScope Empty = new SourceScope();

            public SourceScope(bool verifyKeys, SourceScope inner)
            {
                _inner = inner;
                // Creating a scope also switches the global key verification flag.
                IsVerifyingKeys = _verifyKeys = verifyKeys;
            }

            private SourceScope() { }

            public void Dispose()
            {
                Require.AreNotEqual(this, Empty, "this", "invalid Dispose()");

                // Only sources not shared with the parent are detached and disposed, so a popped
                // source's callback is cleared.
                foreach (ConfigurationSource source in Sources.Except(_inner.Sources))
                {
                    source.UpdateConfiguration = null;

                    if (source is IDisposable)
                    {
                        ((IDisposable)source).Dispose();
                    }
                }

                // The bump tells readers to re-fetch values now that this scope's sources are
                // gone.
                Version++;

                IsVerifyingKeys = _inner._verifyKeys;
                _scope = _inner;
            }

            public bool IsUpdateAllowed(object cookie)
            {
                // Recurses up the parent chain and ends false at Empty.
                return this != Empty && (cookie == this || _inner.IsUpdateAllowed(cookie));
            }
        }
    }
}
