using CefSharp;

namespace Valmeza
{
    /// <summary>
    /// Holds the bytes of a filtered response.
    /// </summary>
    public class MemoryStreamResponseFilter : IResponseFilter
    {
        public byte[] Data { get; set; } = new byte[0];
    }
}
