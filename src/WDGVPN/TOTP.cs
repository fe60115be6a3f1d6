/*
 * Time-based one-time codes: HMAC-SHA1 over a 30-second step count, truncated to a decimal code,
 * plus a check that also accepts codes from nearby steps.
 */
using System;
using System.Security.Cryptography;

using System.Text;

namespace Totp
{
    internal static class TotpValidator
    {
        public static bool Validate(string secret, string code, int window = 1)
        {
            if (code == null || code.Length < 6) return false;
            // The current step is tried first. With window 1, steps t+1 and t-1 are tried next.
            if (code == GenerateCode(secret, code.Length)) return true;
            for (int i = 1; i <= window; i++) { if (code == ComputeCode(secret, GetTimeStep() + i, code.Length)) return true; if (code == ComputeCode(secret, GetTimeStep() - i, code.Length)) return true; }
            return false;
        }

        public static string GenerateCode(string secret, int digits = 10) { return ComputeCode(secret, GetTimeStep(), digits); }

        private static string ComputeCode(string secret, long counter, int digits)
        {
            byte[] counterBytes = BitConverter.GetBytes(counter);
            // The counter is hashed as 8 big-endian bytes, so on little-endian machines the bytes
            // are reversed first.
            if (BitConverter.IsLittleEndian) Array.Reverse(counterBytes);
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(secret), true))
            {
                byte[] hash = hmac.ComputeHash(counterBytes);
                // The low 4 bits of the last hash byte pick an offset from 0 to 15, so bytes
                // offset through offset+3 always fall inside the 20-byte hash.
                int offset = hash[hash.Length - 1] & 0xf;
                // With digits 6 the value is taken mod 1000000 and zero-padded, so 42 prints as
                // 000042.
                return (((hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % (int)Math.Pow(10, digits)).ToString(new string('0', digits));
            }
        }

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static long GetTimeStep()
        {
            // Whole seconds since 1970 UTC divided by 30, so 90 seconds gives step 3.
            return (long)(DateTime.UtcNow - UnixEpoch).TotalSeconds / 30;
        }
    }
}
