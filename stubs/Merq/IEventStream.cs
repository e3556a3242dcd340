// Stand-in for the Merq library, which no registry serves: only the event stream that the callers of
// MessagingAnalytics hand in (the host program, an IDE, implements it).
namespace Merq
{
	public interface IEventStream
	{
		void Push<TEvent> (TEvent args);
	}
}
