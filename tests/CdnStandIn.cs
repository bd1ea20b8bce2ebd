/*
 * Test support for the update jobs. CdnStandIn starts a Python server over a fresh temp folder and
 * seeds it with the stub manifests. Tests then add objects with Write, and the updater fetches
 * them from Updater.Cdn. Release builds manifest entries from plain text and signs them with a key
 * made for each run, and the tests hand its public half to ParseManifest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RenbeZa.Tests
{
    /// <summary>
    /// Runs stubs/cdn.py on a copy of the manifests in stubs/cdn, at the port that PRINOVO_CDN names, for one test class.
    /// </summary>
    public sealed class CdnStandIn : IDisposable
    {
        /// <summary>
        /// Each instance gets its own empty temp directory, which the server serves and Write fills
        /// under game-downloads.
        /// </summary>
        public readonly string Folder = Release.NewFolder();
        readonly Process server;

        public CdnStandIn()
        {
            // Walks up from the test binaries until a parent holds stubs/cdn.py; the loop has no
            // other exit.
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "cdn.py"))) stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs");
            foreach (var file in Directory.GetFiles(Path.Combine(stubs, "cdn", "game-downloads", "manifests"))) Write("manifests/" + Path.GetFileName(file), File.ReadAllBytes(file));
            // The port comes from Updater.Cdn, so the server listens where the updater will
            // request.
            int port = new Uri(Updater.Cdn).Port;
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "cdn.py") + "\" \"" + Folder + "\" " + port) { UseShellExecute = false });
            // Polls the port until a connection succeeds: tries 0 to 49 sleep 100 ms after a
            // refusal, and the filter lets the 51st SocketException escape, about 5 s in all.
            for (int tries = 0; ; tries++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
            }
        }

        /// <summary>Puts bytes on the stand-in at Updater.Cdn + key.</summary>
        public void Write(string key, byte[] bytes)
        {
            var file = Path.Combine(Folder, "game-downloads", key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
        }

        /// <summary>
        /// Stops the server; the temp folder stays on disk.
        /// </summary>
        public void Dispose() { server.Kill(); server.Dispose(); }
    }

    /// <summary>Release manifests signed with the tests' own key, as Updater.SelfTest signs its own.</summary>
    static class Release
    {
        /// <summary>
        /// A new 2048-bit key each run; PublicKey exports only the public parameters (false) as
        /// XML.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public static readonly string PublicKey = Key.ToXmlString(false);

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "renbeza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Size is the UTF-8 byte count and the hash is lowercase hex without dashes, e.g. "good"
        /// gives size 4; the object key sits under patches/1.0.0/.
        /// </summary>
        public static ReleaseFile File(string path, string content)
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            using (var sha = SHA256.Create())
                return new ReleaseFile { path = path, objectKey = "patches/1.0.0/" + path, size = bytes.Length, sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() };
        }

        public static string Sign(params ReleaseFile[] files)
        {
            var serializer = new JavaScriptSerializer();
            // Signs exactly these UTF-8 bytes with RSA over SHA-256, then base64-encodes both
            // manifest and signature into the envelope, keeping file order.
            var bytes = Encoding.UTF8.GetBytes(serializer.Serialize(new ReleaseManifest { schema = 1, version = "1.0.0", files = new List<ReleaseFile>(files) }));
            return serializer.Serialize(new SignedEnvelope { manifest = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(Key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) });
        }
    }
}
