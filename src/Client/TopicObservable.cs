/*
 * Wraps an observable stream for one topic so that ending a subscription also asks the topic
 * subscriber to unsubscribe from that topic.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client
{
	public class TopicObservable<T> : IObservable<T>
	{
		private static readonly ITracer tracer = Tracer.Get<TopicObservable<T>>();
		private readonly IObservable<T> innerObservable;
		private readonly ITopicSubscriber subscriber;
		private readonly string topic;

		public TopicObservable(ITopicSubscriber subscriber, string topic, IObservable<T> innerObservable)
		{
			this.subscriber = subscriber;
			this.topic = topic;
			this.innerObservable = innerObservable;
		}

		public IDisposable Subscribe(IObserver<T> observer) =>
			new CompositeDisposable(
				innerObservable.Subscribe(observer),
				Disposable.Create(async () => {
					try {
						await subscriber.UnsubscribeAsync(topic).ConfigureAwait(false);
					} catch (Exception ex) {
						tracer.Verbose(ex.Message);
					}
				}));
	}
}
