/*
 * Unit tests for the rules beneath verify and repair: how manifest paths map into the install
 * folder, which signed manifests parse, and when a staged file may be installed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

namespace RenbeZa.Tests
{
    /// <summary>The path, manifest and install rules that the verify and repair jobs rest on.</summary>
    public class UpdaterRuleTests
    {
        /// <summary>
        /// Each case is refused: a parent escape, a rooted path, a reserved Windows device name,
        /// and a trailing dot.
        /// </summary>
        [Theory]
        [InlineData("../outside.bin")]
        [InlineData("/etc/passwd")]
        [InlineData("system/NUL.txt")]
        [InlineData("system/a.")]
        public void UnsafePathsAreRefused(string path)
        {
            Assert.Throws<InvalidDataException>(() => Updater.TargetPath(Release.NewFolder(), path));
        }

        [Fact]
        public void ManifestsBreakingTheRulesAreRefused()
        {
            var serializer = new JavaScriptSerializer();
            var tampered = serializer.Deserialize<SignedEnvelope>(Release.Sign(Release.File("system/a.bin", "a")));
            var signature = Convert.FromBase64String(tampered.signature);
            // Flipping one bit of the first signature byte leaves the manifest intact, but it no
            // longer verifies.
            signature[0] ^= 1;
            tampered.signature = Convert.ToBase64String(signature);
            Assert.Throws<CryptographicException>(() => Updater.ParseManifest(serializer.Serialize(tampered), Release.PublicKey));

            // The two paths differ only in case, so they count as duplicates.
            Assert.Throws<InvalidDataException>(() => Updater.ParseManifest(Release.Sign(Release.File("system/a.bin", "a"), Release.File("SYSTEM/A.bin", "b")), Release.PublicKey));
            // Still 64 characters, but no longer hex.
            var badHash = Release.File("system/a.bin", "a"); badHash.sha256 = badHash.sha256.Substring(1) + "g";
            Assert.Throws<InvalidDataException>(() => Updater.ParseManifest(Release.Sign(badHash), Release.PublicKey));
            // Moves the object key out of the patches/1.0.0/ folder that Release.File uses.
            var outside = Release.File("system/a.bin", "a"); outside.objectKey = "other/system/a.bin";
            Assert.Throws<InvalidDataException>(() => Updater.ParseManifest(Release.Sign(outside), Release.PublicKey));
        }

        [Fact]
        public void InstallRefusesAFileWhoseHashDoesNotMatch()
        {
            var folder = Release.NewFolder();
            var staged = Path.Combine(folder, "staged.part");
            File.WriteAllText(staged, "b");
            // Both contents are 1 byte, so only the hash check fails, and the target must not be
            // created.
            Assert.Throws<InvalidDataException>(() => Updater.InstallVerified(staged, Path.Combine(folder, "a.bin"), Release.File("a.bin", "a")));
            Assert.False(File.Exists(Path.Combine(folder, "a.bin")));
        }
    }
}
