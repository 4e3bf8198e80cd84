using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OriginsLauncher
{
    /// <summary>The update server's list of the game's files.</summary>
    [DataContract]
    internal sealed class Manifest
    {
        /// <summary>The main files, for every language.</summary>
        [DataMember(Name = "files")] public List<ManifestFile> Files { get; set; }
        /// <summary>Each language's own files.</summary>
        [DataMember(Name = "languages")] public Dictionary<string, List<ManifestFile>> Languages { get; set; }
        /// <summary>Each language's account server, as "host:port".</summary>
        [DataMember(Name = "servers")] public Dictionary<string, string> Servers { get; set; }
    }

    [DataContract]
    internal sealed class ManifestFile
    {
        /// <summary>Relative to the install folder, with '/' or '\' between folders.</summary>
        [DataMember(Name = "path")] public string Path { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "md5")] public string Md5 { get; set; }
    }
}
