/*
 * Pairs an adapter state, which defaults to Error as its zero value, with a message.
 */
namespace norvilor.BTApp.Foundation.Support
{
    public class AdapterInfo
    {
        public enum AdapterState
        {
            Error = 0,
            Ok
        };

        public AdapterState State { get; set; }
        public string Message { get; set; }

    }
}
