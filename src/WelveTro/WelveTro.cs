/*
 * Installs and launches a game client from a signed release manifest. Update fetches the manifest
 * over HTTPS and verifies its RSA signature. It then builds a complete copy under
 * staging/<manifest hash>, reusing files that are still valid and downloading the rest. That copy
 * is moved into a fresh versions/ folder, and launcher-state.json is rewritten atomically to point
 * at it. Play re-verifies the stored manifest and every non-preserved file, writes serverlist.bin
 * and sn.bin, and starts the executable. Both entry points hold launcher.lock, so only one
 * launcher can change an installation at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace WelveTro
{
    /// <summary>
    /// payload is the base64 of the manifest JSON, and signature is the base64 RSA/SHA-256
    /// signature over those exact decoded bytes.
    /// </summary>
    public sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
    /// <summary>
    /// path is a forward-slash relative path and sha256 is lowercase hex. preserve marks a
    /// user-settings file that is carried over from the active install instead of being
    /// overwritten.
    /// </summary>
    public sealed class ReleaseFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } public bool preserve { get; set; } }
    /// <summary>
    /// Manifest body, deserialized only after its signature has been checked. Validate enforces
    /// every field rule before any field is used.
    /// </summary>
    public sealed class Release
    {
        public int schema { get; set; } public string project { get; set; } public string version { get; set; } public long sequence { get; set; }
        public string sourceCommit { get; set; } public string protocol { get; set; } public int minLauncher { get; set; } public string publishedAt { get; set; }
        public string expiresAt { get; set; } public string downloadBaseUrl { get; set; } public string executable { get; set; }
        public ReleaseFile[] files { get; set; } public string gameHost { get; set; } public string statusUrl { get; set; } public string serverMask { get; set; }
    }
    /// <summary>
    /// active and previous are root-relative folders such as versions/&lt;name&gt;. highestSequence
    /// blocks older manifests, and manifestHash is the SHA-256 of the accepted payload bytes.
    /// </summary>
    public sealed class State { public string active { get; set; } public string previous { get; set; } public long highestSequence { get; set; } public string manifestHash { get; set; } }

    public sealed class Engine
    {
        public const int LauncherVersion = 1;
        public const string Protocol = "tmp-769-postgres-v1";
        /// <summary>
        /// The 8 MiB limit matches the size cap that Update passes to Fetch.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8388608 };
        readonly string root;
        readonly string publicKey;
        readonly Action<string, int> progress;

        public Engine(string directory, string key, Action<string, int> report)
        {
            root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            // A drive root is refused. Every path is then confined under root by the prefix check
            // in Safe, and a drive root would make that check meaningless.
            if (root == Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar)) throw new Exception("Escolha uma pasta para o jogo, como C:\\Jogos\\WELVEREN TMP.");
            // A null callback is replaced by a no-op, so progress can always be called without a
            // null check.
            publicKey = key; progress = report ?? delegate { };
            Directory.CreateDirectory(root); RejectLinks(root);
        }
        /// <summary>
        /// Lowercase hex with no dashes, which is the same format Validate requires for sha256
        /// fields, so plain string equality works.
        /// </summary>
        public static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        public static string HashFile(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        public static void RejectLinks(string path)
        {
            // Walks every ancestor directory up to the drive root. A junction anywhere above the
            // path would redirect writes outside the tree that the string checks approve.
            for (var parent = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))); parent != null; parent = parent.Parent)
                if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new Exception("A pasta de instalação não pode atravessar links ou junções.");
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new Exception("Link ou junção recusado: " + path);
        }
        public static string Safe(string directory, string relative)
        {
            // Manifest paths must use '/' only and be relative. Backslashes, drive colons, control
            // characters and anything over 220 characters are rejected before any path is built.
            if (string.IsNullOrEmpty(relative) || relative.Length > 220 || relative.Contains("\\") || relative.StartsWith("/") || relative.Contains(":") || relative.Any(c => c < 32)) throw new Exception("Caminho inválido no manifesto.");
            // Each segment is checked on its own. For example, "data/../x" fails on "..", "a./b"
            // fails on a trailing dot, and "aux.txt" fails the reserved-device pattern.
            foreach (var part in relative.Split('/')) if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)) throw new Exception("Caminho inseguro no manifesto: " + relative);
            var full = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator on the prefix matters: with root C:\Games, a path resolving
            // to C:\Games2\x would otherwise pass the StartsWith test.
            if (!full.StartsWith(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Caminho fora da instalação.");
            RejectLinks(full); return full;
        }
        public static Uri Https(string url)
        {
            // User info and fragments are refused, so the host that is shown is the host that is
            // contacted.
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) throw new Exception("O endereço de atualização precisa usar HTTPS.");
            return uri;
        }
        /// <summary>
        /// Redirects are disabled, so a 3xx response reaches the status check as a non-200 instead
        /// of being followed to another host.
        /// </summary>
        static HttpWebRequest Request(Uri uri) { var r = (HttpWebRequest)WebRequest.Create(uri); r.AllowAutoRedirect = false; r.Timeout = 30000; r.ReadWriteTimeout = 30000; r.UserAgent = "WELVEREN-TMP-Launcher/1"; r.AutomaticDecompression = DecompressionMethods.None; return r; }
        public static byte[] Fetch(string url, int limit)
        {
            var request = Request(Https(url));
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK) throw new Exception("O servidor de atualização recusou o manifesto.");
                // ContentLength is -1 when the server does not send it, so this early check is
                // supplemented by the byte count in the read loop below.
                if (response.ContentLength > limit) throw new Exception("Manifesto acima do limite.");
                using (var stream = response.GetResponseStream()) using (var memory = new MemoryStream()) {
                    var buffer = new byte[65536]; int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { if (memory.Length + n > limit) throw new Exception("Manifesto acima do limite."); memory.Write(buffer, 0, n); }
                    return memory.ToArray();
                }
            }
        }
        public Release Verify(byte[] envelope, out string manifestHash)
        {
            var wrapper = Json.Deserialize<Envelope>(Encoding.UTF8.GetString(envelope));
            if (wrapper == null || string.IsNullOrEmpty(wrapper.payload) || string.IsNullOrEmpty(wrapper.signature)) throw new Exception("Manifesto sem assinatura.");
            // The signature is checked over these raw decoded bytes before any JSON is parsed from
            // them.
            var payloadBytes = Convert.FromBase64String(wrapper.payload);
            if (payloadBytes.Length > 6291456) throw new Exception("Manifesto acima do limite.");
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
                // Keys under 2048 bits are refused even if the signature matches.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(wrapper.signature))) throw new Exception("A assinatura do manifesto é inválida. Nenhum arquivo foi ativado.");
            }
            var release = Json.Deserialize<Release>(Encoding.UTF8.GetString(payloadBytes));
            // manifestHash is taken over the payload, not the envelope, so re-wrapping the same
            // signed payload yields the same hash.
            manifestHash = Hash(payloadBytes); Validate(release); return release;
        }
        void Validate(Release r)
        {
            if (r == null || r.schema != 1 || r.project != "welveren-tmp" || r.protocol != Protocol || r.minLauncher > LauncherVersion || r.minLauncher < 1 || r.sequence < 1 || !Regex.IsMatch(r.version ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") || !Regex.IsMatch(r.sourceCommit ?? "", "^[0-9a-f]{40}$")) throw new Exception("Versão ou protocolo incompatível. Atualize o launcher pelo site.");
            // Allows a publish time up to 10 minutes in the future for clock skew. Play also goes
            // through Verify, so launching fails once expiresAt has passed.
            DateTimeOffset expiresAt, published; if (!DateTimeOffset.TryParse(r.expiresAt, out expiresAt) || !DateTimeOffset.TryParse(r.publishedAt, out published) || expiresAt <= DateTimeOffset.UtcNow || published > DateTimeOffset.UtcNow.AddMinutes(10) || expiresAt < published) throw new Exception("Manifesto expirado ou com data inválida.");
            // The base must end in "/". Otherwise Uri resolution in Url would replace the last
            // segment instead of appending the file path.
            var download = Https(r.downloadBaseUrl); if (!download.AbsolutePath.EndsWith("/") || !string.IsNullOrEmpty(download.Query)) throw new Exception("Base de download inválida.");
            if (r.files == null || r.files.Length == 0 || r.files.Length > 20000) throw new Exception("Lista de arquivos inválida.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var f in r.files) {
                Safe(root, f.path);
                // The four reserved names are files the launcher writes itself, so the manifest
                // may not supply them. preserve is only accepted for names that UserSetting
                // matches.
                if (!seen.Add(f.path) || Array.Exists(new[] { "serverlist.bin", "sn.bin", "release.signed.json", "launcher-state.json" }, p => string.Equals(p, f.path, StringComparison.OrdinalIgnoreCase)) || (f.preserve && !UserSetting(f.path)) || !Regex.IsMatch(f.sha256 ?? "", "^[0-9a-f]{64}$") || f.size < 0 || f.size > int.MaxValue) throw new Exception("Arquivo inválido no manifesto.");
                // Sizes are summed with overflow checking and capped at 100 GiB overall; each file
                // is already limited to int.MaxValue bytes.
                total = checked(total + f.size); if (total > 100L * 1024 * 1024 * 1024) throw new Exception("Instalação acima do limite.");
            }
            Safe(root, r.executable);
            // Array.Find cannot return null here because seen.Contains already confirmed the
            // executable is listed. The executable may never be a preserved file.
            if (!seen.Contains(r.executable) || !r.executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Array.Find(r.files, f => string.Equals(f.path, r.executable, StringComparison.OrdinalIgnoreCase)).preserve) throw new Exception("Executável ausente ou preservável no manifesto.");
            if (!string.IsNullOrEmpty(r.gameHost)) {
                if (Uri.CheckHostName(r.gameHost) == UriHostNameType.Unknown || r.gameHost.Length > 253) throw new Exception("Servidor do jogo inválido.");
                // statusUrl is at most 63 ASCII bytes, so it fits in the first 64-byte slot that
                // ServerConfig fills and leaves at least one zero byte. The mask must decode to
                // exactly 64 bytes, matching the modulo-64 indexing there.
                Https(r.statusUrl); if (Encoding.ASCII.GetByteCount(r.statusUrl) > 63 || r.statusUrl.Any(c => c > 127) || Convert.FromBase64String(r.serverMask ?? "").Length != 64) throw new Exception("Configuração TMP inválida.");
            }
        }
        State ReadState()
        {
            var path = Path.Combine(root, "launcher-state.json"); RejectLinks(path);
            // When no state file exists, a blank State has highestSequence 0 and no hash, so any
            // sequence of 1 or more is accepted on a first install.
            var state = File.Exists(path) ? Json.Deserialize<State>(File.ReadAllText(path)) : new State();
            // Stored folder names are passed back through Safe, so a tampered state file cannot
            // point outside root.
            if (state == null) throw new Exception("Estado do launcher inválido."); if (!string.IsNullOrEmpty(state.active)) Safe(root, state.active); if (!string.IsNullOrEmpty(state.previous)) Safe(root, state.previous); return state;
        }
        static void Atomic(string path, string contents)
        {
            // The temp file sits next to the target, so File.Replace swaps within one volume and
            // leaves the previous contents in .bak.
            RejectLinks(path); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(temp, contents, new UTF8Encoding(false));
            // File.Replace needs an existing target, so a first write falls back to a move.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
        }
        FileStream Lock()
        {
            // FileShare.None makes the open fail with IOException while another launcher holds the
            // handle. That failure is reported as a concurrent update.
            try { var path = Path.Combine(root, "launcher.lock"); RejectLinks(path); return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new Exception("Outro launcher está atualizando esta instalação."); }
        }
        void Running(string executable)
        {
            // Matches processes by executable name, then blocks only those whose image lies under
            // root. A process whose module path cannot be read is treated as running.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
                using (p) { string path; try { path = p.MainModule.FileName; } catch { throw new Exception("Feche o cliente WELVEREN antes de atualizar."); } if (Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Feche o cliente WELVEREN antes de atualizar."); }
        }
        /// <summary>
        /// The cheap length comparison runs before hashing, so a size mismatch never reads the
        /// file.
        /// </summary>
        static bool Valid(string path, ReleaseFile f) { return File.Exists(path) && new FileInfo(path).Length == f.size && HashFile(path) == f.sha256; }
        /// <summary>
        /// None of the patterns allows '/', so only top-level files can count as user settings.
        /// </summary>
        static bool UserSetting(string path) { return Regex.IsMatch(path, "^(Graphics\\.ini|Music\\.ini|Config\\.bin|Wgmrk\\.ini|NQuickSlot[^/]*\\.bin)$", RegexOptions.IgnoreCase); }
        /// <summary>
        /// Each segment is percent-escaped separately, so the '/' separators survive while spaces
        /// and '#' inside names do not break the URL.
        /// </summary>
        static string Url(Release r, ReleaseFile f) { return new Uri(Https(r.downloadBaseUrl), string.Join("/", f.path.Split('/').Select(Uri.EscapeDataString))).AbsoluteUri; }
        void Download(Release r, ReleaseFile f, string target, int fileNumber, int fileCount)
        {
            var part = target + ".part"; RejectLinks(part); Directory.CreateDirectory(Path.GetDirectoryName(target));
            for (int attempt = 1; attempt <= 3; attempt++) {
                try {
                    // A leftover .part file larger than the expected size cannot be resumed and is
                    // discarded.
                    long existing = File.Exists(part) ? new FileInfo(part).Length : 0; if (existing > f.size) { File.Delete(part); existing = 0; }
                    if (existing < f.size || !File.Exists(part)) {
                        // Resumes with a Range request starting at the bytes already on disk.
                        var request = Request(Https(Url(r, f))); if (existing > 0) request.AddRange(existing);
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                            // A 200 means the server ignored the range, so existing is reset and
                            // FileMode.Create truncates the partial file. A 206 is accepted only
                            // if Content-Range starts exactly at the resume offset.
                            if (response.StatusCode == HttpStatusCode.OK) existing = 0; else if (response.StatusCode != HttpStatusCode.PartialContent || !(response.Headers["Content-Range"] ?? "").StartsWith("bytes " + existing + "-", StringComparison.Ordinal)) throw new Exception("Resposta de retomada inválida.");
                            using (var output = new FileStream(part, existing == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None))
                                using (var input = response.GetResponseStream()) {
                                    var buffer = new byte[131072]; int n;
                                    // The overall percentage counts finished files plus the
                                    // fraction of this one. For example, file index 2 of 4 at 50%
                                    // gives 100*(2+0.5)/4 = 62.
                                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + n > f.size) throw new InvalidDataException("Arquivo maior que o manifesto."); output.Write(buffer, 0, n); progress("Baixando " + f.path + " (" + (output.Length / 1048576.0).ToString("N1") + "/" + (f.size / 1048576.0).ToString("N1") + " MB)", (int)(100 * (fileNumber + (f.size == 0 ? 1.0 : output.Length / (double)f.size)) / fileCount)); }
                                    output.Flush(true);
                                }
                        }
                    }
                    // A hash mismatch deletes the .part file, so the next attempt starts from zero
                    // instead of resuming corrupt data.
                    if (!Valid(part, f)) { File.Delete(part); throw new InvalidDataException("Integridade SHA-256 incorreta: " + f.path); }
                    // File.Move does not overwrite; the caller deletes any stale target before
                    // calling Download.
                    File.Move(part, target); return;
                } catch (Exception) {
                    // Any failure, including a hash mismatch, is retried up to three attempts in
                    // total, and the last exception propagates.
                    if (attempt == 3) throw; progress("Tentando novamente: " + f.path, (int)(100.0 * fileNumber / fileCount));
                }
            }
        }
        public string Update(string manifestUrl)
        {
            progress("Verificando versão e assinatura...", 0);
            // Download and signature checks happen before the lock is taken, so a bad manifest is
            // rejected without touching the installation.
            var bytes = Fetch(manifestUrl, 8388608); string manifestHash; Release r = Verify(bytes, out manifestHash);
            using (var locked = Lock()) {
                // Anti-rollback: a lower sequence is refused, and an equal sequence is accepted
                // only for the same manifest hash. A rollback must therefore be published under a
                // new, higher sequence.
                var state = ReadState(); if (r.sequence < state.highestSequence) throw new Exception("Uma versão antiga foi recusada. Use uma nova publicação assinada para rollback."); if (r.sequence == state.highestSequence && state.manifestHash != null && state.manifestHash != manifestHash) throw new Exception("A sequência desta versão já foi usada por outro manifesto.");
                Running(r.executable);
                var active = string.IsNullOrEmpty(state.active) ? null : Safe(root, state.active);
                // Fast path: if the same manifest is already active and intact, it is returned
                // without building a staging copy.
                if (active != null && Directory.Exists(active) && state.manifestHash == manifestHash && r.files.All(f => f.preserve ? File.Exists(Safe(active, f.path)) : Valid(Safe(active, f.path), f))) { progress("Instalação verificada. Pronto para jogar.", 100); return active; }
                // Staging is keyed by manifest hash, so an interrupted run for the same manifest
                // resumes here and the Valid check below skips finished files.
                var staging = Safe(root, "staging/" + manifestHash); Directory.CreateDirectory(staging);
                for (int i = 0; i < r.files.Length; i++) {
                    var f = r.files[i]; var target = Safe(staging, f.path); var current = active == null ? null : Safe(active, f.path);
                    progress("Verificando " + f.path, (int)(100.0 * i / r.files.Length));
                    // A preserved file keeps the user's current copy. If none exists, it falls
                    // through and is fetched like any other file.
                    if (f.preserve && current != null && File.Exists(current)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(current, target, true); continue; }
                    // Unchanged files are copied from the active version, and only files that are
                    // missing or differ are downloaded.
                    if (!Valid(target, f)) { if (File.Exists(target)) File.Delete(target); if (current != null && Valid(current, f)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(current, target); } else Download(r, f, target, i, r.files.Length); }
                }
                // Preserved files copied from the active version are exempt because their contents
                // are expected to differ from the manifest hash.
                foreach (var f in r.files) if (!(f.preserve && active != null && File.Exists(Safe(active, f.path))) && !Valid(Safe(staging, f.path), f)) throw new Exception("A versão não passou na verificação final: " + f.path);
                // Carries over top-level user-setting files that this manifest does not list, so
                // settings created by the client survive an update.
                if (active != null && Directory.Exists(active)) foreach (var path in Directory.GetFiles(active)) { var name = Path.GetFileName(path); if (UserSetting(name) && !Array.Exists(r.files, f => string.Equals(f.path, name, StringComparison.OrdinalIgnoreCase))) { RejectLinks(path); File.Copy(path, Safe(staging, name), true); } }
                File.WriteAllBytes(Path.Combine(staging, "release.signed.json"), bytes);
                // Rechecked just before the swap, because the client may have been started while
                // files were downloading.
                Running(r.executable);
                // The random suffix gives each install its own folder, even when the same version
                // and hash are installed again.
                var final = "versions/" + r.version + "-" + manifestHash.Substring(0, 12) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8); var finalPath = Safe(root, final); Directory.CreateDirectory(Path.GetDirectoryName(finalPath)); Directory.Move(staging, finalPath);
                // The state is written only after the new folder is complete. An interruption
                // before this point leaves the previous version active.
                Atomic(Path.Combine(root, "launcher-state.json"), Json.Serialize(new State { active = final, previous = state.active, highestSequence = r.sequence, manifestHash = manifestHash }));
                progress("Versão " + r.version + " instalada e verificada. Pronto para jogar.", 100);
                return finalPath;
            }
        }
        void ServerConfig(Release r, string active)
        {
            if (string.IsNullOrEmpty(r.gameHost)) return;
            // Only an IPv4 address is used, and the first one returned is taken.
            var ip = Dns.GetHostAddresses(r.gameHost).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (ip == null) throw new Exception("Não foi possível resolver o servidor do jogo. Confira a conexão.");
            var list = new byte[7040];
            var url = Encoding.ASCII.GetBytes(r.statusUrl); var host = Encoding.ASCII.GetBytes(ip.ToString());
            // The buffer starts zeroed; statusUrl goes at offset 0 and the IP text at offset 64.
            Array.Copy(url, list, url.Length); Array.Copy(host, 0, list, 64, host.Length);
            var mask = Convert.FromBase64String(r.serverMask);
            // Each byte gets the mask byte at the reversed position, wrapping modulo 256. For
            // example, bytes 0 and 64 both use mask[63], and byte 63 uses mask[0].
            for (int i = 0; i < list.Length; i++) list[i] = (byte)(list[i] + mask[63 - (i % 64)]);
            // Writes the same ASCII label at offsets 0 and 9, and the integer 1 in machine byte
            // order at offset 99.
            var sn = new byte[143]; Encoding.ASCII.GetBytes("WELVEREN TMP").CopyTo(sn, 0); Encoding.ASCII.GetBytes("WELVEREN TMP").CopyTo(sn, 9); BitConverter.GetBytes(1).CopyTo(sn, 99);
            // Both targets are checked for links before either file is written.
            foreach (var name in new[] { "serverlist.bin", "sn.bin" }) RejectLinks(Path.Combine(active, name));
            File.WriteAllBytes(Path.Combine(active, "serverlist.bin"), list);
            File.WriteAllBytes(Path.Combine(active, "sn.bin"), sn);
        }
        public void Play()
        {
            using (var locked = Lock()) {
                var state = ReadState(); if (string.IsNullOrEmpty(state.active)) throw new Exception("Instale o cliente primeiro.");
                // The manifest copy stored inside the install is re-verified against the signing
                // key, so a file swapped on disk fails here.
                var active = Safe(root, state.active); string hash; var release = Verify(File.ReadAllBytes(Safe(active, "release.signed.json")), out hash);
                // Ties the verified manifest to the state file, so an active folder holding a
                // different validly signed manifest is refused.
                if (hash != state.manifestHash) throw new Exception("A versão ativa não corresponde ao manifesto.");
                // Preserved files are skipped because users are expected to change them.
                foreach (var f in release.files) if (!f.preserve && !Valid(Safe(active, f.path), f)) throw new Exception("Arquivo alterado ou ausente. Clique em Reparar: " + f.path);
                Running(release.executable); ServerConfig(release, active);
                // UseShellExecute is false, so the executable is started directly with the active
                // folder as its working directory.
                Process.Start(new ProcessStartInfo(Safe(active, release.executable), "") { WorkingDirectory = active, UseShellExecute = false });
            }
        }
    }
}
