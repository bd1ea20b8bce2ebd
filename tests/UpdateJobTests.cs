/*
 * Exercises the check, verify and repair jobs end to end. xUnit builds one CdnStandIn for the
 * whole class, so every test shares its server and folder. Writes made by one test, such as the
 * replaced cdn-check.json, remain for the tests that follow. Manifests are signed by Release and
 * parsed with its public key. Each client install goes in its own temp folder.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RenbeZa.Tests
{
    /// <summary>The CDN check, verify and repair jobs, against the CDN stand-in.</summary>
    public class UpdateJobTests : IClassFixture<CdnStandIn>
    {
        readonly CdnStandIn cdn;
        public UpdateJobTests(CdnStandIn cdn) { this.cdn = cdn; }

        [Fact]
        public async Task CdnCheckAcceptsOnlyTheReleaseService()
        {
            // The first call reads the seeded stub file; the overwrite then names another service,
            // and the same call must return false.
            Assert.True(await Updater.CheckCdn(CancellationToken.None));
            cdn.Write("manifests/cdn-check.json", Encoding.UTF8.GetBytes("{\"status\":\"ok\",\"service\":\"OTHER CDN\"}"));
            Assert.False(await Updater.CheckCdn(CancellationToken.None));
        }

        [Fact]
        public async Task VerifyRefusesAManifestNotSignedByTheReleaseKey()
        {
            // The manifest seeded from stubs/cdn must fail the signature check when fetched.
            await Assert.ThrowsAsync<CryptographicException>(() => Updater.FetchManifest(CancellationToken.None));
        }

        [Fact]
        public void VerifyReportsMissingAndWrongFiles()
        {
            var client = Release.NewFolder();
            // "right bytes" and "wrong bytes" are both 11 bytes long, so only the hash can tell
            // wrong.bin apart.
            ReleaseFile good = Release.File("system/good.bin", "good"), wrong = Release.File("system/wrong.bin", "right bytes"), missing = Release.File("data/missing.bin", "missing");
            var manifest = Updater.ParseManifest(Release.Sign(good, wrong, missing), Release.PublicKey);
            Directory.CreateDirectory(Path.Combine(client, "system"));
            File.WriteAllText(Path.Combine(client, "system", "good.bin"), "good");
            File.WriteAllText(Path.Combine(client, "system", "wrong.bin"), "wrong bytes");

            var scan = Updater.Scan(client, manifest, null, CancellationToken.None);

            Assert.Equal(3, scan.Total);
            // Missing keeps manifest order and leaves out the matching good.bin.
            Assert.Equal(new[] { "system/wrong.bin", "data/missing.bin" }, scan.Missing.Select(f => f.path));
            // 11 + 7 = 18 bytes, from wrong.bin and missing.bin.
            Assert.Equal(wrong.size + missing.size, scan.DownloadBytes);
        }

        [Fact]
        public async Task RepairDownloadsResumesAndReplaces()
        {
            var client = Release.NewFolder();
            ReleaseFile missing = Release.File("data/missing.bin", "missing"), wrong = Release.File("system/wrong.bin", "right bytes"), partial = Release.File("data/partial.bin", "0123456789");
            var manifest = Updater.ParseManifest(Release.Sign(missing, wrong, partial), Release.PublicKey);
            cdn.Write(missing.objectKey, Encoding.UTF8.GetBytes("missing"));
            cdn.Write(wrong.objectKey, Encoding.UTF8.GetBytes("right bytes"));
            // Only the bytes after the staged prefix are right, so only a resumed download can match.
            cdn.Write(partial.objectKey, Encoding.UTF8.GetBytes("XXXX456789"));
            Directory.CreateDirectory(Path.Combine(client, "system"));
            Directory.CreateDirectory(Path.Combine(client, ".renbeza-staging"));
            File.WriteAllText(Path.Combine(client, "system", "wrong.bin"), "wrong bytes");
            // The staged prefix is named by the file's hash plus ".part" inside .renbeza-staging.
            File.WriteAllText(Path.Combine(client, ".renbeza-staging", partial.sha256 + ".part"), "0123");

            var scan = Updater.Scan(client, manifest, null, CancellationToken.None);
            // A partly staged file still counts as missing until it is installed.
            Assert.Equal(3, scan.Missing.Count);
            await Updater.Apply(client, scan, null, CancellationToken.None);

            // A rescan finding nothing missing shows all three files landed with their declared
            // hashes.
            Assert.Empty(Updater.Scan(client, manifest, null, CancellationToken.None).Missing);
            Assert.Equal("right bytes", File.ReadAllText(Path.Combine(client, "system", "wrong.bin")));
        }

        [Fact]
        public async Task RepairRefusesABodyLongerThanDeclared()
        {
            var client = Release.NewFolder();
            var file = Release.File("data/long.bin", "long");
            // The body is 20 bytes against a declared 4, so Apply must throw and leave no target
            // file behind.
            cdn.Write(file.objectKey, Encoding.UTF8.GetBytes("longer than declared"));
            var scan = Updater.Scan(client, Updater.ParseManifest(Release.Sign(file), Release.PublicKey), null, CancellationToken.None);

            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Apply(client, scan, null, CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(client, "data", "long.bin")));
        }
    }
}
