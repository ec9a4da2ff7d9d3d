using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using NortaFen;

namespace Client.Tests
{
    internal static class TestData
    {
        /// <summary>
        /// The active proxy of the control-plane stand-in's profile.json.
        /// </summary>
        internal static Profile Profile()
        {
            // First throws if the profile has no proxies.
            using (var stream = File.OpenRead(Path.Combine(Env.Root, "stubs", "control-plane", "profile.json")))
                return ((RemoteProfile)new DataContractJsonSerializer(typeof(RemoteProfile)).ReadObject(stream)).proxies.First();
        }

        internal static Bootstrap Bootstrap(RSA key)
        {
            // Only the public part is exported. The modulus and exponent are base64 of their raw
            // big-endian bytes.
            RSAParameters parameters = key.ExportParameters(false);
            return new Bootstrap { version = 1, controlPlaneUrl = "http://127.0.0.1:9/", rsaModulus = Convert.ToBase64String(parameters.Modulus), rsaExponent = Convert.ToBase64String(parameters.Exponent) };
        }

        /// <summary>
        /// An envelope as the control plane signs it.
        /// </summary>
        internal static byte[] Envelope(string payload, DateTime expiresAt, RSA signer)
        {
            var envelope = new Envelope
            {
                version = 1,
                issuedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                expiresAt = expiresAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                payload = payload
            };
            // The signed text is issuedAt, expiresAt and payload joined by "\n", as UTF-8, signed
            // with SHA-256 and PKCS#1 v1.5 padding. A verifier must rebuild exactly this string.
            byte[] signed = Encoding.UTF8.GetBytes(envelope.issuedAt + "\n" + envelope.expiresAt + "\n" + envelope.payload);
            envelope.signature = Convert.ToBase64String(signer.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Envelope)).WriteObject(stream, envelope);
                return stream.ToArray();
            }
        }
    }
}
