/*
 * Carries one progress or error line from Exporter's Message event to its subscriber.
 */
namespace SqlExport
{
    class MessageArg : System.EventArgs
    {
        public string Message;
        public bool isError;
        public MessageArg(string parMessage, bool parIsError)
        {
            this.Message = parMessage;
            this.isError = parIsError;
        }
    }
}
