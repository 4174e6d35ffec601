/*
 * Process-wide event bus: every EventStream instance, Instance included, subscribes to one shared
 * static subject. Publishers push through Observer, and subscribers receive only objects published
 * after they subscribe.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;


namespace SolraBex.EventBus
{
	public class EventStream : IObservable<object>
	{

		// Stored the single subject for use by all
		private static Subject<object> _bus = new Subject<object>();

		private static Lazy<EventStream> _instance = new Lazy<EventStream>(() => { return new EventStream(); });

		public EventStream()
		{
		
		}

		public static EventStream Instance
		{
			get { return _instance.Value; }
		}

		public static IObserver<object> Observer
		{
			get { return _bus;  }
		}

		public IDisposable Subscribe (IObserver<Object> observer)
		{
			return _bus.Subscribe (observer);
		}
			

	}
}
