/*
 * Data shapes for a signed release: an envelope carrying a manifest and its signature, a manifest
 * listing files, and a scan result collecting the files to download.
 */
using System.Collections.Generic;

namespace RenbeZa
{
    // Lower-case members: JavaScriptSerializer maps the manifest JSON onto them by name.
    public sealed class SignedEnvelope
    {
        public string manifest;
        public string signature;
    }

    public sealed class ReleaseManifest
    {
        public int schema;
        public string version;
        public List<ReleaseFile> files;
    }

    public sealed class ReleaseFile
    {
        public string path;
        public string objectKey;
        public long size;
        public string sha256;
    }

    public sealed class ScanResult
    {
        public int Total;
        /// <summary>
        /// Sum of the declared sizes of the files in Missing.
        /// </summary>
        public long DownloadBytes;
        public List<ReleaseFile> Missing = new List<ReleaseFile>();
    }
}
