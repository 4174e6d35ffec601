/*
 * Wraps a string setting as a file system path: environment variables in the value are expanded,
 * and then PCLStorage resolves the path to a folder or file.
 */
using System.Threading;
using System.Threading.Tasks;
using PCLStorage;

namespace SolraBex.Configuration
{
    public class ConfigurablePath : Configurable<string>
    {
        public ConfigurablePath(System.Linq.Expressions.Expression<System.Func<Configurable<string>>> member, string defaultValue) : base(member, defaultValue, null) { }

        public string ValueAsPath { get { return Platform.Environment.ExpandEnvironmentVariables(this.Value); } }

        public async Task<IFolder> AsDirectoryAsync(CancellationToken token = default(CancellationToken))
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context.
            return await FileSystem.Current.GetFolderFromPathAsync(this.ValueAsPath, token).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<IFile> AsFileAsync(CancellationToken token = default(CancellationToken))
        {
            return await FileSystem.Current.GetFileFromPathAsync(this.ValueAsPath, token).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
