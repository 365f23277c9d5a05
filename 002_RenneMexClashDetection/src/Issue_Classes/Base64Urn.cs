using System;

namespace RenneMex.Clash_Detection.Issue_Classes
{
    public static class Base64Urn
    {
        /// <summary>
        /// URL-safe base64 of a urn: standard base64 with the '=' padding
        /// removed, then '+' -> '-', '/' -> '_'.
        /// </summary>
        public static string Encode(string urn)
        {
            // An empty urn encodes to an empty string, not null.
            if (string.IsNullOrEmpty(urn))
                return "";

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(urn);
            // For example, 3 bytes become 4 characters with no padding, and 4 bytes become 8
            // characters, from which the two '=' are trimmed, leaving 6.
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        // Reverses Encode: maps '-' and '_' back to '+' and '/' and restores the stripped
        // '=' padding. Returns null for empty or undecodable input.
        public static string Decode(string base64url)
        {
            if (string.IsNullOrEmpty(base64url))
                return null;

            try
            {
                string padded = base64url.Replace('-', '+').Replace('_', '/');
                switch (padded.Length % 4)
                {
                    case 2: padded += "=="; break;
                    case 3: padded += "="; break;
                    // A length of 1 mod 4 cannot come from any byte sequence, so it is rejected
                    // before FromBase64String.
                    case 1: return null; // not a valid base64 length
                }
                byte[] bytes = Convert.FromBase64String(padded);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return null;
            }
        }
    }
}
