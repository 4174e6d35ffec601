/*
 * Prints every bus message to the console on a new thread. If the bus errors, it prints a closing
 * line with the time and exception.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace SolraBex.Diagnostics.Logging.Backends
{
    public static class ConsoleLogger
    {
        public static void Start(IObservable<object> bus)
        {
            bus.ObserveOn(NewThreadScheduler.Default).Subscribe(Console.WriteLine, ex => Console.WriteLine($"*** LogStream closing *** {DateTimeOffset.Now} OnError: {ex}"));
        }
    }
}
