/*
 * Plain data record pairing a file extension with a count and a size in bytes; every property is
 * freely settable.
 */
using System.Net.Http;
using System.Reactive.Linq;
using Newtonsoft.Json;
using SolraBex.Services;
using SolraBex.Configuration;
using PCLStorage;

namespace SolraBex.Diagnostics.Metrics
{
    public class FileMetric
    {
        public long Count { get; set; }

        public string Extension { get; set; }

        public long SizeBytes { get; set; }

        public FileMetric()
        {
        }
    }
}
