/*
 * Checks a compact JWT made of three base64url parts. The header must name RS256, and the
 * RSA-SHA256 signature over "header.payload" must verify with the embedded public key. The license
 * and machine_id claims must equal the trimmed inputs, and exp must still lie in the future. Any
 * failed step, and any exception, yields false rather than an error.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 离线令牌（JWT，RS256）校验：签名须由授权服务器私钥签出，且 license / machine_id 与本机一致、未过期。
    /// </summary>
    internal static class LicenseTokenVerifier
    {
        /// <summary>
        /// The server's RSA public key (XML form). The source ships without one, so no token
        /// verifies and paid use relies on online validation and its grace period.
        /// </summary>
        private static readonly string PublicKeyXml = string.Empty;

        internal static bool TryVerifyOfflineToken(string token, string registrationCode, string machineId)
        {
            if (string.IsNullOrEmpty(PublicKeyXml) || string.IsNullOrWhiteSpace(token))
                return false;

            try
            {
                // Only whitespace around the token is trimmed; a token with a missing or extra dot
                // fails here.
                string[] parts = token.Trim().Split('.');
                if (parts.Length != 3)
                    return false;

                var header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                if (!string.Equals((string)header["alg"], "RS256", StringComparison.Ordinal))
                    return false;

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // The signature covers the base64url text of the first two parts exactly as
                    // received, not their decoded bytes.
                    byte[] signedPart = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                    if (!rsa.VerifyData(signedPart, "SHA256", FromBase64Url(parts[2])))
                        return false;
                }

                // Claims are read only after the signature has verified, so payload content is
                // never compared unless it is signed.
                var claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                if (!string.Equals((string)claims["license"], (registrationCode ?? string.Empty).Trim(), StringComparison.Ordinal))
                    return false;
                if (!string.Equals((string)claims["machine_id"], (machineId ?? string.Empty).Trim(), StringComparison.Ordinal))
                    return false;

                // exp is in Unix seconds. A missing exp gives null and fails, and the token stops
                // verifying at the exp second itself, not after it.
                long? exp = (long?)claims["exp"];
                return exp.HasValue && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < exp.Value;
            }
            catch
            {
                return false;
            }
        }

        private static byte[] FromBase64Url(string s)
        {
            string b = s.Replace('-', '+').Replace('_', '/');
            // Base64url drops its padding, so it is restored here: a 6-character part (6 % 4 = 2)
            // gets "==". A remainder of 1 gets nothing and makes FromBase64String throw.
            switch (b.Length % 4)
            {
                case 2: b += "=="; break;
                case 3: b += "="; break;
            }

            return Convert.FromBase64String(b);
        }
    }
}
