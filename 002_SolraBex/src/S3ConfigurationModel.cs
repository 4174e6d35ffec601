/*
 * Holds the base and relative download URIs that the update view model joins into one URL.
 */
namespace SolraBex
{
    public class S3ConfigurationModel
    {
        public S3ConfigurationModel()
        {
        }

        public string DownloadBaseUri { set; get; }

        public string DownloadRelativeUri { set; get; }
    }
}
