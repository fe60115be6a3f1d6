/*
 * Copies a string into a read-only SecureString one character at a time; null or empty input gives
 * an empty read-only SecureString.
 */
using System.Security;

namespace SELVEZA.CredentialProvider
{
    // Extension method that converts a string to SecureString
    public static class StringExtension
    {
        public static SecureString ToSecureString(this string value)
        {
            var result = new SecureString();

            if (value != null && value.Length > 0)
            {
                foreach (var c in value)
                    result.AppendChar(c);
            }
            result.MakeReadOnly();
            return result;
        }
    }
}
