// Stand-in for the servers the code calls (cloud service, sign-in, probe, metrics, updater files, remote configuration): the command-line start.
using System;
using System.Linq;
using Microsoft.Extensions.Hosting;

namespace SolraBex.Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var app = StubServer.Start(args);
            Console.WriteLine("StubServer listening on " + app.Urls.First());
            app.WaitForShutdown();
        }
    }
}
