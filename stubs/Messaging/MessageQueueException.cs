// Stands in for System.Messaging's MessageQueueException and MessageQueueErrorCode. MSMQ isn't
// available here, so this small stand-in only reports a receive timeout.
namespace System.Messaging
{
    public enum MessageQueueErrorCode
    {
        IOTimeout
    }

    public class MessageQueueException : Exception
    {
        internal MessageQueueException(MessageQueueErrorCode errorCode)
            : base("No message arrived before the timeout.")
        {
            MessageQueueErrorCode = errorCode;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; }
    }
}
