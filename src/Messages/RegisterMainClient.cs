/*
 * A message with a client id, bound by TopicAttribute to one topic that serves for both
 * subscribing and publishing.
 */
namespace Xamarin.Messaging.Messages
{
    [Topic ("xma/register-main-client")]
    public class RegisterMainClient
    {
        public string ClientId { get; set; }
    }
}
