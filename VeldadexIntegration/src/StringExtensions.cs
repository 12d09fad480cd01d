/*
 * Wraps a string's UTF-8 bytes in a new MemoryStream positioned at its start.
 */
using System.IO;
using System.Text;

namespace Veldadex.Integration
{
    public static class StringExtensions
    {
        public static Stream ToStream(this string s)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(s));
        }
    }
}
