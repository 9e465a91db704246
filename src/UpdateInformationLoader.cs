/*
 * Posts the client id, version, language and extra parameters as JSON to the update endpoint and
 * returns the response body text. An out flag reports whether that body carries a valid RSA
 * signature. The Signature response header is checked against the body's UTF-8 bytes, using a
 * public key read from an embedded resource. Verification failures of any kind are logged and
 * become false, while request failures propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MelnoTec.Common;

namespace TorroNix
{
    internal static class UpdateInformationLoader
    {
        /// <summary>
        /// A single static client serves every call.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient();

        public static string LoadUpdateInformation(string url, string id, string version, string language, Dictionary<string, object> param, out bool isTrustedSignature)
        {
            isTrustedSignature = false;
            // Running the async work inside Task.Run and blocking on Result keeps the awaits off
            // the caller's synchronization context, so a UI-thread caller does not deadlock. Any
            // exception reaches the caller wrapped in an AggregateException.
            var tsk = Task.Run(async () =>
            {
                string info = null;
                bool result = false;
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    // Content
                    var body = new Dictionary<string, object>(param ?? new Dictionary<string, object>());
                    body["cid"] = id;
                    body["version"] = version;
                    body["language"] = language.ToLower();
                    var content = JsonSerializer.Serialize(body);
                    request.Content = new StringContent(content, Encoding.UTF8, "application/json");

                    string signature = null;
                    using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                    using (Stream stm = await response.Content.ReadAsStreamAsync())
                    {
                        // Only the first Signature header value is used; without one, signature
                        // stays null and verification fails.
                        if (response.Headers.TryGetValues("Signature", out var httpSignatures))
                        {
                            signature = httpSignatures.FirstOrDefault();
                        }

                        // The body is read whatever the HTTP status code is.
                        info = new StreamReader(stm, Encoding.UTF8).ReadToEnd();
                        stm.Close();
                    }

                    if (info != null)
                    {
                        try
                        {
                            // CheckSignature throws instead of returning false, so every failed
                            // verification, bad Base64 text or key problem ends here as false
                            // after logging.
                            result = CheckSignature(info, signature);
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                            result = false;
                        }
                    }
                }

                return (info, result);
            });

            var res = tsk.Result;
            isTrustedSignature = res.Item2;
            return res.Item1;
        }

        private static string LoadPublicKey()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Takes the first resource whose name contains rsaPublic.
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(s => s.Contains("rsaPublic"));

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Ressource nicht gefunden!", resourceName);
                }

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static bool CheckSignature(string data, string signature)
        {
            bool result = false;
            var key = LoadPublicKey();
            var parameters = PEMEncodedKey.ParseRSAKey(key, true);
            using (var rsa = new RSACng())
            {
                rsa.ImportParameters(parameters);
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                byte[] sig = string.IsNullOrWhiteSpace(signature) ? null : Convert.FromBase64String(signature);
                // Verifies RSA-PSS with SHA-256 over the exact UTF-8 bytes of the body text; any
                // change to the text, including re-encoding, breaks verification.
                result = sig != null && rsa.VerifyData(dataBytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                if (!result)
                {
                    throw new CryptographicException("Zertifikat defekt");
                }
            }

            return result;
        }
    }
}
