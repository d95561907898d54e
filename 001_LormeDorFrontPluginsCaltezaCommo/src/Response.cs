namespace LormeDor.Front.Plugins.Calteza.Common.Models
{
    /// <summary>
    /// Тело ответа на запросы по заказам.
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
