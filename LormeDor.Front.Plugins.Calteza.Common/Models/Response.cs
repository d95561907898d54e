namespace LormeDor.Front.Plugins.Calteza.Common.Models
{
    /// <summary>
    /// The message body that the order calls answer with.
    /// </summary>
    public class Response
    {
        public Response(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
