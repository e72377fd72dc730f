/*
 * Splits a string into delimiter-separated parts, handed out one at a time from left to right; a
 * read position persists between calls, each part is trimmed, and ReadNext throws once no part is
 * left.
 */
using System;
using System.Text;

namespace IMOview.Util {
    class StringSplitter
    {
        string str;
        char delimiter;
        int readPtr;
        StringBuilder sb = new StringBuilder();

        internal StringSplitter(string str, char delimiter)
        {
            this.str = str;
            this.delimiter = delimiter;
        }

        /// <summary>Gets the next part in the string, trimmed of surrounding white space.</summary>
        internal string ReadNext()
        {
            string part;
            if(TryReadNext(out part))
                return part;

            throw new InvalidOperationException("Another part is not available");
        }

        /// <summary>Gets the next part in the string if available.</summary>
        internal bool TryReadNext(out string part)
        {
            // An empty string yields no parts, and a trailing delimiter adds no empty last part:
            // "a," gives "a", then nothing.
            if(readPtr >= str.Length) {
                part = null;
                return false;
            }

            sb.Length = 0;
            while(readPtr < str.Length) {
                // The delimiter is consumed but not appended, so ",," yields an empty part.
                if(str[readPtr++] == delimiter)
                    break;
                sb.Append(str[readPtr - 1]);
            }
            
            part = sb.ToString().Trim();
            return true;
        }
    }
}
