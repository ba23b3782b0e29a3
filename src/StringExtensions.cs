using System.IO;
using System.Text;

namespace Valmeza
{
    public static class StringExtensions
    {
        /// <summary>
        /// The string's UTF-8 bytes as a stream positioned at its start.
        /// </summary>
        public static Stream ToStream(this string s)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(s));
        }
    }
}
