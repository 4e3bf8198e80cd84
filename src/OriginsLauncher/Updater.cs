using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;

namespace OriginsLauncher
{
    /// <summary>Brings the game files in line with the update server's manifest.</summary>
    internal sealed class Updater
    {
        private static readonly HttpClient s_http = new HttpClient();
        private readonly Config m_config;

        public Updater(Config config) { m_config = config; }

        public static Version CurrentVersion { get { return typeof(Updater).Assembly.GetName().Version; } }

        private string LocalManifest { get { return Path.Combine(m_config.StateDir, "manifest.json"); } }

        /// <summary>The language's account server as "host:port"; null when there is none.</summary>
        public static string AccountServer(Manifest manifest, string language)
        {
            string server;
            return manifest.Servers != null && manifest.Servers.TryGetValue(language, out server) ? server : null;
        }

        public async Task<TunnelInfo> FetchTunnelAsync(CancellationToken ct)
        {
            return Read<TunnelInfo>(await GetBytesAsync("tunnel.json", ct).ConfigureAwait(false));
        }

        /// <summary>Writes the address the game's next login reads; false without the game's ini folder.</summary>
        public bool WriteServerAddress(string address)
        {
            string ini = Path.Combine(m_config.InstallDir, "ini");
            if (!Directory.Exists(ini)) return false;
            File.WriteAllText(Path.Combine(ini, "origins.server"), address);
            return true;
        }

        /// <summary>The manifest the last update saved; null when there is none.</summary>
        public Manifest LoadLocalManifest()
        {
            try { return Read<Manifest>(File.ReadAllBytes(LocalManifest)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Fetches every main file and every file of the language that is missing or differs in
        /// size or MD5, then saves the manifest as the local one. A failure throws.
        /// </summary>
        public async Task<Manifest> UpdateAsync(string language, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            progress.Report(new UpdateProgress { Status = L.S.Checking });
            byte[] json = await GetBytesAsync("manifest.json", ct).ConfigureAwait(false);
            Manifest manifest = Read<Manifest>(json);
            List<ManifestFile> mine;
            IEnumerable<ManifestFile> files = manifest.Languages != null && manifest.Languages.TryGetValue(language, out mine)
                ? manifest.Files.Concat(mine) : manifest.Files;
            List<ManifestFile> stale = files.Where(f => !IsCurrent(f)).ToList();

            long total = stale.Sum(f => f.Size), done = 0;
            for (int i = 0; i < stale.Count; i++)
            {
                ManifestFile file = stale[i];
                string detail = file.Path + " (" + (i + 1) + " of " + stale.Count + ")";
                string target = LocalPath(file);
                string temporary = target + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (HttpResponseMessage response = await s_http.GetAsync(m_config.UpdateUrl + file.Path.Replace('\\', '/'),
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream output = File.Create(temporary))
                    {
                        var buffer = new byte[81920];
                        int read;
                        do
                        {
                            progress.Report(new UpdateProgress { Status = L.S.Downloading, Detail = detail,
                                Fraction = total == 0 ? 1 : (double)done / total });
                            read = await body.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                            await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            done += read;
                        }
                        while (read > 0);
                    }
                }
                File.Delete(target);
                File.Move(temporary, target);
                Log.Write("update: " + file.Path);
            }

            Directory.CreateDirectory(m_config.StateDir);
            File.WriteAllBytes(LocalManifest, json);
            progress.Report(new UpdateProgress { Status = L.S.Ready, Fraction = 1 });
            return manifest;
        }

        private string LocalPath(ManifestFile file)
        {
            return Path.Combine(m_config.InstallDir, file.Path.Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar));
        }

        private bool IsCurrent(ManifestFile file)
        {
            var local = new FileInfo(LocalPath(file));
            if (!local.Exists || local.Length != file.Size) return false;
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = local.OpenRead())
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "")
                    .Equals(file.Md5, StringComparison.OrdinalIgnoreCase);
        }

        private async Task<byte[]> GetBytesAsync(string name, CancellationToken ct)
        {
            using (HttpResponseMessage response = await s_http.GetAsync(m_config.UpdateUrl + name, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        private static T Read<T>(byte[] json)
        {
            var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
            using (var stream = new MemoryStream(json))
                return (T)new DataContractJsonSerializer(typeof(T), settings).ReadObject(stream);
        }
    }
}
