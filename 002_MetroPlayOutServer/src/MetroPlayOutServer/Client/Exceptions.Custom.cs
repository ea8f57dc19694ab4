/*
 * Wraps a COMException in a MetroPlayOutServerException carrying a message looked up from its
 * error code, and copies that code into HResult. TryCreateException returns null when the lookup
 * yields no text.
 */
using System;
using System.Runtime.InteropServices;

namespace MetroPlayOutServer.Client
{
    [Serializable]
    public class MetroPlayOutServerException : COMException
    {
        MetroPlayOutServerException(string message, COMException inner)
            : base(message, inner)
        {
            this.HResult = inner.ErrorCode;
        }

        static string GetString(int errCode)
        {
            return null;
        }

        public static MetroPlayOutServerException TryCreateException(COMException inner)
        {
            var text = GetString(inner.ErrorCode);

            if (!string.IsNullOrEmpty(text))
            {
                return new MetroPlayOutServerException(text, inner);
            }

            return null;
        }
    }
}
