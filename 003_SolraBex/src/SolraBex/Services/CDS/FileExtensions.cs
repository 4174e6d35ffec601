using System.IO;
using PCLStorage;

namespace SolraBex.Services.CDS
{
    internal static class FileExtensions
    {
        /// <summary>
        /// The file's length in bytes.
        /// </summary>
        public static long GetSize(this IFile file)
        {
            return new FileInfo(file.Path).Length;
        }
    }
}
