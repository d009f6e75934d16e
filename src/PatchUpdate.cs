/*
 * Brings a client folder up to date from an HTTP patch server. Run finds the base address through
 * Url, then downloads versao.txt and manifest.txt. For each valid manifest line it compares the
 * local file's size and SHA-256, from Sha256, and fetches only what differs, using the Web client.
 * Each download lands beside its target, is verified and only then replaces the target, and a
 * mismatch stops the run. The outcome comes back in a Result, with the count of replaced files and
 * a message for the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

static class PatchUpdate
{
    public sealed class Result
    {
        public bool Ok;
        public int Updated;
        public string Message;
    }

    /// <summary>
    /// WebClient that sets every request's Timeout to 8000 ms, so an unresponsive server fails the
    /// run within seconds.
    /// </summary>
    sealed class Web : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 8000;
            return request;
        }
    }

    static string Url(string root)
    {
        string file = Path.Combine(root, "patch-url.txt");
        if (File.Exists(file))
        {
            string line = File.ReadAllLines(file).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            if (line != null) return line.EndsWith("/") ? line : line + "/";
        }
        string hook = Path.Combine(root, "CLHook.ini");
        if (!File.Exists(hook)) return null;
        string host = File.ReadAllLines(hook)
            .Where(l => l.StartsWith("HOST=", StringComparison.OrdinalIgnoreCase))
            .Select(l => l.Substring(5).Trim()).FirstOrDefault();
        return string.IsNullOrEmpty(host) ? null : "http://" + host + "/patch/";
    }

    /// <summary>
    /// Lowercase hex without separators, the same form as the manifest's first field.
    /// </summary>
    static string Sha256(string path)
    {
        using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
        using (FileStream file = File.OpenRead(path))
            return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }

    // Downloads everything that differs from manifest.txt through a cache-busting URL,
    // verifying the SHA-256 before putting each file in place.
    public static Result Run(string root, Action<string> progress)
    {
        // Removes renamed copies of the running executable left by an earlier run; errors such as
        // a still-locked file are swallowed.
        try { foreach (string stray in Directory.GetFiles(root, "*.old-launcher")) File.Delete(stray); }
        catch { }

        string baseUrl = Url(root);
        if (baseUrl == null) return new Result { Ok = false, Message = "Endereço de atualização não configurado." };
        string self = Process.GetCurrentProcess().MainModule.FileName;
        try
        {
            using (Web web = new Web())
            {
                // One tick-based query string for every request of this run, so each run asks for
                // distinct URLs.
                string stamp = "?t=" + DateTime.Now.Ticks;
                string version = web.DownloadString(baseUrl + "versao.txt" + stamp).Trim();
                string local = Path.Combine(root, "patch-versao.txt");
                string installed = File.Exists(local) ? File.ReadAllText(local).Trim() : "";
                string[] manifest = web.DownloadString(baseUrl + "manifest.txt" + stamp)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int updated = 0;

                for (int i = 0; i < manifest.Length; i++)
                {
                    // At most three fields, so a path containing '|' stays whole; shorter lines
                    // are skipped.
                    string[] line = manifest[i].Split(new[] { '|' }, 3);
                    if (line.Length != 3) continue;
                    string hash = line[0].Trim().ToLowerInvariant();
                    long size;
                    string relative = line[2].Trim();
                    // Rejects unparsable sizes and any path that could escape root or replace it
                    // in Path.Combine: "..", a leading "/", ":" or a backslash, so "../out.txt" is
                    // ignored.
                    if (!long.TryParse(line[1], out size) || relative.Contains("..")
                        || relative.StartsWith("/") || relative.Contains(":") || relative.Contains("\\"))
                        continue;

                    string target = Path.Combine(root, relative.Replace('/', '\\'));
                    // The cheap length test comes before hashing, so only same-size files are
                    // hashed.
                    if (File.Exists(target) && new FileInfo(target).Length == size && Sha256(target) == hash) continue;

                    progress("Baixando atualização (" + (i + 1) + "/" + manifest.Length + "): " + relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    string download = target + ".baixando";
                    // Each segment is escaped on its own and the slashes kept: "sub/a b.txt" is
                    // requested as "files/sub/a%20b.txt".
                    string encoded = string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
                    web.DownloadFile(baseUrl + "files/" + encoded + stamp, download);
                    // A mismatch ends the whole run; files already replaced stay, and
                    // patch-versao.txt is not written, so the next run checks everything again.
                    if (Sha256(download) != hash)
                    {
                        File.Delete(download);
                        return new Result { Ok = false, Message = "Arquivo corrompido: " + relative + ". Tente de novo." };
                    }
                    if (File.Exists(target))
                    {
                        // The running executable can't simply be deleted, so it is renamed aside
                        // and removed by the cleanup at the start of a later run.
                        if (string.Equals(Path.GetFullPath(target), self, StringComparison.OrdinalIgnoreCase))
                            File.Move(target, target + "." + DateTime.Now.Ticks + ".old-launcher");
                        else File.Delete(target);
                    }
                    File.Move(download, target);
                    updated++;
                }

                File.WriteAllText(local, version);
                return new Result
                {
                    Ok = true, Updated = updated,
                    Message = updated > 0
                        ? updated + " arquivo(s) atualizado(s) (versão " + version + ")."
                        : "Cliente atualizado (versão " + version + ")."
                };
            }
        }
        catch (Exception error)
        {
            return new Result { Ok = false, Message = "Não foi possível verificar atualizações (" + error.GetBaseException().Message + ")." };
        }
    }
}
