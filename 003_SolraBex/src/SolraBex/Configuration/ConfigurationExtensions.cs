using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PCLStorage;

namespace SolraBex.Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Sets value at the nested path, creating the objects along it; an existing value at the
        /// end of the path is replaced.
        /// </summary>
        public static void Assign(this JObject root, string[] path, JToken value)
        {
            JObject current = root;

            for (int i = 0; i < path.Length - 1; i++)
            {
                JObject next = current[path[i]] as JObject;

                if (next == null)
                {
                    next = new JObject();
                    current[path[i]] = next;
                }

                current = next;
            }

            current[path[path.Length - 1]] = value;
        }

        /// <summary>
        /// Looks up the token at the nested path, or null when any part of it is missing.
        /// </summary>
        public static JToken Find(this JObject root, params string[] path)
        {
            JToken current = root;

            foreach (string name in path)
            {
                current = (current as JObject)?[name];

                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>
        /// Opens the folder at the expanded path, creating it when it does not exist.
        /// </summary>
        public static async Task<IFolder> AsDirectoryAsync(this string path)
        {
            return await FileSystem.Current.LocalStorage.CreateFolderAsync(Platform.Environment.ExpandEnvironmentVariables(path), CreationCollisionOption.OpenIfExists).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
