namespace SolraBex.Tests
{
    using System.Reactive.Subjects;
    using System.Runtime.CompilerServices;
    using SolraBex.Diagnostics.Logging;

    /// <summary>
    /// The log stream every test shares, attached before any test runs, as the apps attach theirs at start.
    /// </summary>
    public static class TestLog
    {
        public static readonly Subject<object> Bus = new Subject<object>();

        [ModuleInitializer]
        public static void Attach()
        {
            LogManager.Attach(Bus);
        }
    }
}
