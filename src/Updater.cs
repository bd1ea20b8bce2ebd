/*
 * Checks a client install against a signed release manifest fetched from a CDN, and repairs it.
 * FetchManifest downloads an envelope through GetText. ParseManifest verifies the envelope's RSA
 * SHA-256 signature with the embedded public key and validates each entry. FetchManifest then ties
 * every object key to the version. Scan hashes each listed file under the root and collects the
 * mismatches. Apply downloads those into a staging folder, resuming with HTTP ranges, and
 * InstallVerified places each one only after its size and hash match. Every disk path passes
 * through ValidatePath and TargetPath, and all requests share one HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RenbeZa
{
    public static class Updater
    {
		/// <summary>
		/// One client is reused for every request, so its redirect, timeout and header settings
		/// apply to the check, manifest and object downloads alike.
		/// </summary>
		static readonly HttpClient Http = CreateHttp();
        /// <summary>
        /// The base address comes from an environment variable when it is set. Every other URL,
        /// including object URLs built in ObjectUrl, is appended to it directly, so it needs its
        /// trailing slash.
        /// </summary>
        public static readonly string Cdn = Environment.GetEnvironmentVariable("PRINOVO_CDN") ?? "https://cdn.updates.example/game-downloads/";
        public static readonly string ManifestUrl = Cdn + "manifests/stable.json";
        public static readonly string CheckUrl = Cdn + "manifests/cdn-check.json";
        /// <summary>
        /// RSA public key in the XML form read by FromXmlString, used by FetchManifest to verify
        /// manifests.
        /// </summary>
        internal const string TrustedPublicKey = "<RSAKeyValue><Modulus>2+8fTuRb2Woi5nJwke79aNtPgQD0fsps9JbgjrRc9RBdysB4fNR6cwU53PgNSU2EqVsDYSHLxkT2iahhQqJC466qGWeLkWwDTZ9zlRUcFi3ZPz+8ZTQjnvFU/43gOUrtfqjaD5h/b1sIF3CO6PfHDz/Xgfp29J6zMq65xGxFLMgfKHkB6nncXdT1mDNc7zOZeyuDzDsSkf7sg12DlWNzkGYYCUy4+0gi8/rykvnZmdyz+jNmbSc3UFX4LDFDOPFQUJw4Sd7xY6C6ARBxqrGEbYFgqYvM6Q4h91dJ/Xy7AZxO2JRVMYzawCXK/r5cErZqZPAcQbshPjOqsUSbHzMWT7fXHoKTb8wrKyfcuSqm7Gh+Sx0BJUey6FTQj54S4JHJrgFmU5hPsFdNNmHsbOdMNdkjWyFdGpEn6Tea3jt3F6T1uFJTic0iL95AIG+72JqZ5JFKEkhxWNitdGsr50gwEJQJLQcpF3qCUVEmSTr7bEkjpXX1x6cAFWfGItS/VRtR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Byte cap for the manifest download and the JSON length limit of every serializer made by
        /// Json.
        /// </summary>
        const int ManifestLimit = 8 * 1024 * 1024;

        /// <summary>
        /// Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode and fails
        /// instead of fetching from another address. Decompression is off, so the byte limits in
        /// GetText and Apply count raw body bytes.
        /// </summary>
        static HttpClient CreateHttp()
        {
            // This is a process-wide setting, made before the client opens its first connection.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var handler = new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None};
            var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMinutes(2);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("RenbeZa/0.3");
            return client;
        }

		/// <summary>
		/// Creates a new serializer on each call, with the manifest length limit and nesting depth
		/// capped at 32.
		/// </summary>
		static JavaScriptSerializer Json()
		{
			return new JavaScriptSerializer{MaxJsonLength=ManifestLimit,RecursionLimit=32};
		}

        /// <summary>
        /// Returns true only when the small check document has status "ok" and the expected service
        /// name. A missing key or a different value gives false, while network, size or JSON errors
        /// throw.
        /// </summary>
        public static async Task<bool> CheckCdn(CancellationToken ct)
        {
            var text = await GetText(CheckUrl, 4096, ct).ConfigureAwait(false);
            var dict = Json().Deserialize<Dictionary<string,object>>(text);
            return dict.TryGetValue("status", out object s) && Convert.ToString(s) == "ok"
                && dict.TryGetValue("service", out object sv) 
                && Convert.ToString(sv) == "PRINOVO CDN";
        }

        /// <summary>
        /// Streams the body into memory and aborts as soon as the running total would pass limit,
        /// so an oversized response is never fully buffered. For example, with limit 4096 a
        /// 4000-byte body passes, but a 5000-byte body throws on the chunk that crosses 4096. A
        /// non-success status throws before any reading.
        /// </summary>
        static async Task<string> GetText(string url, int limit, CancellationToken ct)
        {
            using (var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                r.EnsureSuccessStatusCode();
                using (var input = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
				using (var ms = new MemoryStream())
                {
                    var buf = new byte[16 * 1024];
                    int n;
					while ((n = await input.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        if (ms.Length + n > limit) throw new InvalidDataException("Response too large.");
                        ms.Write(buf, 0, n);
                    }
                    // The body is decoded in one piece after the loop, so a multibyte UTF-8
                    // character split across two reads stays intact.
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns a verified manifest after applying release checks that ParseManifest alone does
        /// not apply.
        /// </summary>
        public static async Task<ReleaseManifest> FetchManifest(CancellationToken ct)
        {
            // Refuses to run with an empty key constant, so no manifest is accepted unverified.
            if (string.IsNullOrWhiteSpace(TrustedPublicKey)) throw new InvalidOperationException("No production signing key configured. Updates are locked.");
            var envelopeText = await GetText(ManifestUrl, ManifestLimit, ct).ConfigureAwait(false);
            var manifest = ParseManifest(envelopeText, TrustedPublicKey);
			// The version must be three dot-separated numbers such as 1.4.2, and each object key
			// must equal patches/<version>/<path>. For version 1.4.2 and path data/a.pak, the key
			// must be patches/1.4.2/data/a.pak, which binds every download location to the signed
			// version.
			if (!Regex.IsMatch(manifest.version, "^[0-9]+\\.[0-9]+\\.[0-9]+$") || !Version.TryParse(manifest.version, out _) ||
				manifest.files.Any(f => f.objectKey != "patches/" + manifest.version + "/" + f.path)) throw new InvalidDataException("Invalid production release or object key.");
            return manifest;
        }

        /// <summary>
        /// The envelope is JSON with base64 manifest and signature fields, and the signature covers
        /// the decoded manifest bytes. Those bytes are deserialized only after verification passes,
        /// so unsigned text is never parsed as a manifest. Malformed base64 throws FormatException.
        /// </summary>
        public static ReleaseManifest ParseManifest(string envelope, string publicKey)
        {
            if (string.IsNullOrWhiteSpace(publicKey)) throw new InvalidDataException("Missing trusted public key.");
			var serializer = Json();
			SignedEnvelope signed=serializer.Deserialize<SignedEnvelope>(envelope);
            if (signed == null || string.IsNullOrEmpty(signed.manifest) || string.IsNullOrEmpty(signed.signature))
                throw new InvalidDataException("Invalid signed envelope.");
            var manifestBytes = Convert.FromBase64String(signed.manifest);
            var signature = Convert.FromBase64String(signed.signature);

            // The key pair generated by the constructor is replaced when FromXmlString loads the
            // public key, and PersistKeyInCsp false keeps it out of the key store.
            using (var rsa = new RSACryptoServiceProvider(2048, new CspParameters(24)))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // A key shorter than 2048 bits is rejected even when the signature checks out.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(manifestBytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new CryptographicException("Manifest signature is invalid.");
            }

			var manifest = serializer.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(manifestBytes));
            // Requires schema 1, a version of 1 to 64 characters, and between 1 and 20000 file
            // entries.
            if (manifest == null || manifest.schema != 1 || string.IsNullOrWhiteSpace(manifest.version)
                || manifest.version.Length > 64 || manifest.files == null || manifest.files.Count == 0 || manifest.files.Count > 20000)
                throw new InvalidDataException("Invalid release manifest.");
            // Paths are compared case-insensitively, so data/A.pak and data/a.pak count as
            // duplicates, since they would name the same file on Windows.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in manifest.files)
            {
                if (f == null) throw new InvalidDataException("Missing release entry.");
                ValidatePath(f.path);
                ValidatePath(f.objectKey);
                // Each entry needs a key under patches/, a size from 0 to 10 GiB, and a SHA-256 of
                // exactly 64 hex digits in either case.
                if (!f.objectKey.StartsWith("patches/", StringComparison.Ordinal) || !seen.Add(f.path)
                    || f.size < 0 || f.size > 10L * 1024 * 1024 * 1024 || f.sha256 == null || f.sha256.Length != 64
                    || f.sha256.Any(c => !Uri.IsHexDigit(c)))
                    throw new InvalidDataException("Invalid or duplicated release file.");
            }
            return manifest;
        }

        /// <summary>
        /// Accepts only relative forward-slash paths of at most 230 characters. Backslashes and
        /// colons are rejected outright, which also excludes drive-qualified forms such as C:x.
        /// </summary>
        public static void ValidatePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 230 || path.StartsWith("/") || path.Contains("\\") || path.Contains(":"))
                throw new InvalidDataException("Unsafe file path.");
            foreach (var segment in path.Split('/'))
            {
                // Throws on empty segments (from // or a trailing slash), on leading or trailing
                // dots, on trailing spaces and on invalid file-name characters. The leading-dot
                // rule already covers . and .. as well as hidden names like .git.
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.StartsWith(".")
                    || segment.EndsWith(".") || segment.EndsWith(" ") || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException("Unsafe path segment.");
                // Reserved device names are checked on the text before the first dot, ignoring
                // case, so con.txt and Com1.log are rejected while console.txt passes.
                var stem = segment.Split('.')[0].ToUpperInvariant();
                if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || Regex.IsMatch(stem, "^(COM|LPT)[1-9]$"))
                    throw new InvalidDataException("Reserved path segment.");
            }
        }

        /// <summary>
        /// Resolves relative under root and rejects any result outside it. It then walks up from
        /// the target to the root and throws if any existing file or folder on the way is a reparse
        /// point, so a junction or symlink inside the tree can't redirect a write elsewhere.
        /// </summary>
        public static string TargetPath(string root, string relative)
        {
            ValidatePath(relative);
            // The appended separator keeps a root like C:\game from matching a sibling C:\gameX in
            // the prefix test.
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escapes client root.");
            var current = target;
            // The walk checks the root itself before stopping there. The length bound and the
            // empty result from GetDirectoryName end the loop if the root comparison never
            // matches.
            while (current.Length >= fullRoot.Length - 1)
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Reparse points are not allowed: " + current);
                var trimmed = current.TrimEnd(Path.DirectorySeparatorChar);
                if (string.Equals(trimmed, fullRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) break;
                current = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(current)) break;
            }
            return target;
        }

        /// <summary>
        /// Returns the lower-case hex SHA-256 of the file contents, in the 64-character format the
        /// manifest requires.
        /// </summary>
        public static string Hash(string file)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Size is compared first, so a wrong-length file fails without being hashed, and a missing
        /// file gives false. The hash comparison ignores case because manifest digits may be
        /// upper-case.
        /// </summary>
        public static bool Matches(string target, ReleaseFile entry)
        {
            return File.Exists(target) && new FileInfo(target).Length == entry.size
                && string.Equals(Hash(target), entry.sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes every manifest file under root and collects the ones that are missing or differ,
        /// summing their sizes into DownloadBytes with overflow checking. Progress receives files
        /// done, total files and the current path after each entry. Unsafe paths throw instead of
        /// being skipped.
        /// </summary>
        public static ScanResult Scan(string root, ReleaseManifest manifest, Action<int,int,string> progress, CancellationToken ct)
        {
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
            var result = new ScanResult{Total=manifest.files.Count};
            int done = 0;
            foreach (var f in manifest.files)
            {
                ct.ThrowIfCancellationRequested();
                var target = TargetPath(root, f.path);
                if (!Matches(target, f)) { result.Missing.Add(f); result.DownloadBytes = checked(result.DownloadBytes + f.size); }
                done++;
                if (progress != null) progress(done, result.Total, f.path);
            }
            return result;
        }

        /// <summary>
        /// Rechecks the staged file right before installing, so a file changed after download is
        /// never placed. File.Replace swaps it over an existing file; otherwise it is moved into
        /// place.
        /// </summary>
        public static void InstallVerified(string staged, string destination, ReleaseFile file)
        {
            if (!Matches(staged, file)) throw new InvalidDataException("Downloaded file failed integrity checks.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (File.Exists(destination)) File.Replace(staged, destination, null);
            else File.Move(staged, destination);
        }

        /// <summary>
        /// Each segment is escaped separately so the slashes remain path separators. For example,
        /// patches/1.0.0/a b.pak becomes patches/1.0.0/a%20b.pak after the base.
        /// </summary>
        static string ObjectUrl(string key)
        {
            ValidatePath(key);
            var safe = string.Join("/", key.Split('/').Select(Uri.EscapeDataString));
            return Cdn + safe;
        }

        /// <summary>
        /// Downloads and installs each missing file in order and reports cumulative bytes against
        /// scan.DownloadBytes. Partial downloads stay in the staging folder under their hash, so a
        /// cancelled run resumes from the existing length next time.
        /// </summary>
        public static async Task Apply(string root, ScanResult scan, Action<long,long,string> progress, CancellationToken ct)
        {
            long done = 0;
            foreach (var file in scan.Missing)
            {
                ct.ThrowIfCancellationRequested();
                var target = TargetPath(root,file.path);
                // The staging folder sits inside root and gets the same reparse-point guard that
                // TargetPath applies.
                var staging = Path.Combine(root, ".renbeza-staging");
                if (Directory.Exists(staging) && (File.GetAttributes(staging) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Unsafe staging folder.");
                Directory.CreateDirectory(staging);
                var staged = Path.Combine(staging, file.sha256.ToLowerInvariant() + ".part");
                if (File.Exists(staged) && (File.GetAttributes(staged) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Unsafe staging file.");
                // The resume offset is the staged length. A length over the declared size can't be
                // a prefix, so it restarts, and an equal length with the wrong hash also restarts.
                // For example, size 1000 with 400 bytes staged requests bytes=400-.
                long offset = File.Exists(staged) ? new FileInfo(staged).Length : 0;
                if (offset > file.size) { File.Delete(staged); offset = 0; }
                if (offset == file.size && !Matches(staged, file)) { if (File.Exists(staged)) File.Delete(staged); offset = 0; }
                if (!Matches(staged, file))
                {
                    // Resume interrupted transfers when possible.
                    using (var request = new HttpRequestMessage(HttpMethod.Get, ObjectUrl(file.objectKey)))
                    {
                        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                        using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            // A 206 must start at the requested offset and report the declared
                            // total. A 200 means the whole file was sent, so the offset resets and
                            // FileMode.Create truncates the staged file. A 206 to a request
                            // without a range is refused.
                            if (offset > 0 && response.StatusCode == HttpStatusCode.PartialContent)
                            {
                                var cr = response.Content.Headers.ContentRange;
                                if (cr == null || cr.From != offset || cr.Length != file.size) throw new InvalidDataException("Unexpected range response.");
                            }
                            else if (response.StatusCode == HttpStatusCode.OK) offset = 0;
                            else if (response.StatusCode == HttpStatusCode.PartialContent) throw new InvalidDataException("Unexpected partial response.");
                            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
							using (var output = new FileStream(staged, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                var buf = new byte[128 * 1024];
                                int n; long fileDone = offset;
                                while ((n = await input.ReadAsync(buf,0,buf.Length,ct).ConfigureAwait(false)) > 0)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    // Stops before writing a chunk that would push the file past
                                    // its declared size.
                                    if (fileDone + n > file.size) throw new InvalidDataException("Download exceeds declared size.");
                                    await output.WriteAsync(buf,0,n,ct).ConfigureAwait(false);
                                    fileDone += n;
                                    if (progress != null) progress(done + fileDone, scan.DownloadBytes, file.path);
                                }
                            }
                        }
                    }
                }
                // TargetPath is resolved again after the download, so a reparse point created
                // meanwhile is still caught before installing.
                ct.ThrowIfCancellationRequested();
                target = TargetPath(root,file.path);
                InstallVerified(staged,target,file);
                // Counts the full declared size, including bytes already staged before this run.
                done += file.size;
                if (progress != null) progress(done, scan.DownloadBytes, file.path);
            }
        }

        /// <summary>
        /// Round-trips a generated manifest through signing, parsing, scanning and installing under
        /// root, returning 0 or throwing at the first failed check. A fresh key pair signs it, so
        /// the embedded key is not used, and ParseManifest is called directly, so the non-numeric
        /// version test-1 passes.
        /// </summary>
        public static int SelfTest(string root)
        {
            Directory.CreateDirectory(root);
            string fixture = Path.Combine(root, "fixture.bin");
            File.WriteAllText(fixture, "PRINOVO integration test");
            var entry = new ReleaseFile{path="system/fixture.bin",objectKey="patches/test/fixture.bin",size=new FileInfo(fixture).Length,sha256=Hash(fixture)};
            var manifest = new ReleaseManifest{schema=1,version="test-1",files=new List<ReleaseFile>{entry}};
            var bytes = Encoding.UTF8.GetBytes(Json().Serialize(manifest));
            string envelopeJson;
            string xml;
            using(var rsa=new RSACryptoServiceProvider(2048,new CspParameters(24)))
            {
                rsa.PersistKeyInCsp = false;
                xml=rsa.ToXmlString(false);
			envelopeJson=Json().Serialize(new SignedEnvelope{manifest=Convert.ToBase64String(bytes),signature=Convert.ToBase64String(rsa.SignData(bytes,CryptoConfig.MapNameToOID("SHA256")))});
            }
			var parsed=ParseManifest(envelopeJson,xml);
            // fixture.bin sits at the root rather than at system/fixture.bin, so the first scan
            // must report one missing file. Installing moves the fixture to that path, after which
            // no file may be missing.
            if (Scan(root,parsed,null,CancellationToken.None).Missing.Count != 1) throw new Exception("Missing file test failed.");
            InstallVerified(fixture,TargetPath(root,entry.path),entry);
            if (Scan(root,parsed,null,CancellationToken.None).Missing.Count != 0) throw new Exception("Integrity test failed.");
            {
                bool rejected=false; try { ValidatePath("../outside.bin"); } catch(InvalidDataException) { rejected=true; }
                if (!rejected) throw new Exception("Traversal test failed.");
            }
			{
				// Flipping one bit of the signature must make ParseManifest throw
				// CryptographicException.
				SignedEnvelope tampered = Json().Deserialize<SignedEnvelope>(envelopeJson);
				var sig = Convert.FromBase64String(tampered.signature);
				sig[0] ^= 1;
				tampered.signature = Convert.ToBase64String(sig);
				bool rejected = false; try { ParseManifest(Json().Serialize(tampered), xml); } catch(CryptographicException) { rejected=true; }
				if (!rejected) throw new Exception("Signature rejection failed.");
			}
            return 0;
        }
    }
}
