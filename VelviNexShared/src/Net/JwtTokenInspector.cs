/*
 * Decides from a JWT payload's exp claim whether a token expires within a window; the signature is
 * not checked. Any token that cannot be read counts as expiring.
 */
using System;
using Newtonsoft.Json.Linq;

namespace VelviNex.Shared.Net
{
    public static class JwtTokenInspector
    {
        public static bool IsExpiringSoon(string? jwtToken, int seconds)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(jwtToken))
                    return true;

                var parts = jwtToken.Split('.');
                if (parts.Length < 2)
                    return true;

                var payload = System.Text.Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                var json = JObject.Parse(payload);

                var exp = json["exp"]?.Value<long>() ?? 0;
                if (exp <= 0)
                    return true;

                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The window is at least 1 second: with seconds = 120, a token whose exp is now +
                // 100 counts as expiring, and one at now + 200 does not.
                return exp <= now + Math.Max(1, seconds);
            }
            catch
            {
                return true;
            }
        }

        private static byte[] Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');

            // Restores the padding base64url omits; a length of 1 mod 4 cannot be valid, so
            // FromBase64String throws and the caller returns true.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }

            return Convert.FromBase64String(s);
        }
    }
}
