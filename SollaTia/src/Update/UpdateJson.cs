using System.Collections.Generic;
using System.Text.Json;

namespace SollaTia.Update
{
    /// <summary>
    /// The update feed (System.Text.Json): the latest version and its releases, the first being
    /// the latest, with installer addresses, sizes and SHA-256 hashes per platform.
    /// </summary>
    public class UpdateJson
    {
        public string latest_version { get; set; }
        public List<Release> releases { get; set; }

        public string DumpJsonString() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

        public class Release
        {
            public string release_notes_html { get; set; }
            public string release_notes_url { get; set; }
            public Platforms<string> download { get; set; }
            public Platforms<long?> fileSizes { get; set; }
            public FileHashes fileHashes { get; set; }
        }

        public class Platforms<T>
        {
            public T windowsx32 { get; set; }
            public T windowsx64 { get; set; }
            public T windowsarm64 { get; set; }
        }

        public class FileHashes
        {
            public FileHash windows_x32 { get; set; }
            public FileHash windows_x64 { get; set; }
            public FileHash windows_arm64 { get; set; }
        }

        public class FileHash
        {
            public string value { get; set; }
        }
    }
}
