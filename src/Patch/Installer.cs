/*
 * Builds and launches a patched copy of a game from a zip archive appended to this executable.
 * Payload reads the archive and checks its hash. Records parses the manifest inside it and sets
 * the shared static fields that InUse, Prepare and Main read later. Prepare makes a staging
 * folder: patched files come from the archive and base files are hard-linked from the game folder.
 * The staged files are then moved into a hidden cache folder, and a marker file is written last.
 * Main holds a per-game-folder mutex while it prepares, and while the game runs unless
 * --prepare-only is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal class BgiChsLauncher
{
    /// <summary>
    /// Eight ASCII bytes that open the 56-byte trailer at the end of the executable. The trailer
    /// holds this magic, an Int64 offset, an Int64 length and a 32-byte SHA-256.
    /// </summary>
    private const string Magic = "BGICHS4!";
    /// <summary>
    /// Stays at this default until the manifest's #GAME line is read, so errors raised earlier show
    /// it in the message box title.
    /// </summary>
    private static string GameName = "BGI";
    private static string EngineExe;
    private static string CacheName;
    private static string ManifestHash;
    private static bool AutoYes;

    /// <summary>
    /// One manifest data line. Kind "P" files are extracted from the archive. Kind "B" files are
    /// linked or copied from the game folder. Size is in bytes and Hash is 64 lowercase hex digits.
    /// </summary>
    private class Record
    {
        public string Kind;
        public string Name;
        public long Size;
        public string Hash;
    }

    /// <summary>
    /// The first argument is the new link to create and the second is the existing file, so Link
    /// passes the staging path first.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string target, string source, IntPtr security);

    /// <summary>
    /// Returns SHA-256 as 64 lowercase hex characters, the same form the manifest and the marker
    /// file use. It reads from the stream's current position.
    /// </summary>
    private static string Hash(Stream input)
    {
        using (var hasher = SHA256.Create())
            return BitConverter.ToString(hasher.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    private static string FileHash(string p)
    {
        using (var f = File.OpenRead(p)) return Hash(f);
    }

    /// <summary>
    /// Compares length before hashing, so a file of the wrong size is rejected without being read.
    /// </summary>
    private static bool Same(string p, Record r)
    {
        return File.Exists(p) && new FileInfo(p).Length == r.Size && FileHash(p) == r.Hash;
    }

    /// <summary>
    /// Paths that do not exist pass, which lets callers check a folder before creating it.
    /// </summary>
    private static void NoReparse(string p)
    {
        if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("补丁工作目录不能使用目录联接或符号链接：" + p);
    }

    /// <summary>
    /// Rejects names that use backslashes, a leading slash, a colon or "..". It then checks that
    /// the resolved path lies under root and that no folder from the target up to root is a reparse
    /// point. For root C:\g and name "data/a.arc", it checks C:\g\data\a.arc, C:\g\data and C:\g.
    /// </summary>
    private static string PathIn(string root, string name)
    {
        if (name.Contains("\\") || name.StartsWith("/") || name.Contains(":") || name.Contains(".."))
            throw new IOException("资源路径无效：" + name);
        string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("资源路径越界");
        for (string parent = target; parent.Length > root.Length; parent = Path.GetDirectoryName(parent)) NoReparse(parent);
        NoReparse(root);
        return target;
    }

    /// <summary>
    /// The archive must end exactly where the trailer begins, and it is capped at 1 GiB so the cast
    /// to int cannot overflow. The returned read-only stream is rewound after hashing so ZipArchive
    /// can read it from the start.
    /// </summary>
    private static MemoryStream Payload(string exe)
    {
        using (var fs = File.OpenRead(exe))
        using (var br = new BinaryReader(fs))
        {
            if (fs.Length < 56) throw new IOException("补丁文件不完整");
            fs.Position = fs.Length - 56;
            if (Encoding.ASCII.GetString(br.ReadBytes(Magic.Length)) != Magic) throw new IOException("补丁数据缺失");
            long offset = br.ReadInt64(), length = br.ReadInt64();
            string expected = BitConverter.ToString(br.ReadBytes(32)).Replace("-", "").ToLowerInvariant();
            if (offset < 1 || length < 1 || length > 1L << 30 || offset > fs.Length - 56 || length != fs.Length - 56 - offset)
                throw new IOException("补丁数据边界错误");
            fs.Position = offset;
            byte[] bytes = br.ReadBytes((int)length);
            if (bytes.LongLength != length) throw new IOException("补丁数据截断");
            var data = new MemoryStream(bytes, false);
            if (Hash(data) != expected)
            {
                data.Dispose();
                throw new IOException("补丁数据损坏，请重新复制补丁 EXE。");
            }
            data.Position = 0;
            return data;
        }
    }

    /// <summary>
    /// Reads the manifest once and hashes its UTF-8 text into ManifestHash for the marker file.
    /// Header lines set the game name, engine executable and cache folder name. Other "#" lines are
    /// skipped. Each data line needs four columns, kind P or B, a name unique ignoring case, and a
    /// 64-character hash.
    /// </summary>
    private static List<Record> Records(ZipArchive zip)
    {
        var manifestEntry = zip.GetEntry("_bgichs_manifest.tsv");
        if (manifestEntry == null) throw new IOException("补丁清单缺失");
        string manifest;
        using (var stream = manifestEntry.Open())
        using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            manifest = reader.ReadToEnd();
        using (var hashStream = new MemoryStream(Encoding.UTF8.GetBytes(manifest))) ManifestHash = Hash(hashStream);
        var list = new List<Record>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in manifest.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            string[] cols = line.Split('\t');
            if (cols[0] == "#GAME") GameName = cols[1];
            else if (cols[0] == "#ENGINE") EngineExe = cols[1];
            else if (cols[0] == "#CACHE") CacheName = cols[1];
            else if (cols[0].StartsWith("#")) continue;
            else if (cols.Length != 4 || (cols[0] != "P" && cols[0] != "B") || !seen.Add(cols[1]) || cols[3].Length != 64)
                throw new IOException("补丁清单无效：" + line);
            else list.Add(new Record { Kind = cols[0], Name = cols[1], Size = long.Parse(cols[2]), Hash = cols[3] });
        }
        // The cache name must begin with "." so the cache sits beside the game files as a
        // dot-named folder.
        if (EngineExe == null || CacheName == null || !CacheName.StartsWith(".")) throw new IOException("补丁清单缺少游戏信息");
        return list;
    }

    /// <summary>
    /// True when the cache already holds a file with the same length and write time as the source.
    /// For a hard link made on an earlier run, these are the same file.
    /// </summary>
    private static bool CopyCurrent(string source, string current)
    {
        if (!File.Exists(current)) return false;
        FileInfo a = new FileInfo(source), b = new FileInfo(current);
        return a.Length == b.Length && a.LastWriteTimeUtc == b.LastWriteTimeUtc;
    }

    private static void CopyAfterLinkFailure(string source, string target, string current, int linkError)
    {
        // When this returns early, nothing is staged, so Prepare later leaves the existing cache
        // file in place.
        if (CopyCurrent(source, current)) return;
        try { File.Copy(source, target, false); }
        catch (Exception ex) { throw new IOException("复制游戏资源失败：" + Path.GetFileName(source) + "\n请检查可用空间和写入权限。\n硬链接错误：" + linkError + "；复制错误：" + ex.Message, ex); }
    }

    /// <summary>
    /// Falls back to a copy only when the hard link fails, for example across volumes. It passes
    /// the Win32 error so the message can show it.
    /// </summary>
    private static void Link(string source, string target, string current)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        if (CreateHardLink(target, source, IntPtr.Zero)) return;
        CopyAfterLinkFailure(source, target, current, Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Moves the old target to a random backup name first and moves it back if the swap fails. A
    /// backup that cannot be moved into _to_delete stays beside the target.
    /// </summary>
    private static void Replace(string temp, string target)
    {
        if (!File.Exists(target))
        {
            File.Move(temp, target);
            return;
        }
        string backup = Path.Combine(Path.GetDirectoryName(target), ".old-" + Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(target));
        File.Move(target, backup);
        try { File.Move(temp, target); }
        catch (Exception)
        {
            File.Move(backup, target);
            throw;
        }
        try
        {
            string trash = Path.Combine(Path.GetDirectoryName(target), "_to_delete");
            NoReparse(trash);
            Directory.CreateDirectory(trash);
            File.Move(backup, Path.Combine(trash, Path.GetFileName(backup)));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Empties on success, because the staged files have been moved into the cache. Leftover files
    /// after a failure are moved aside rather than deleted, and errors are ignored.
    /// </summary>
    private static void CleanupStage(string stage)
    {
        if (!Directory.Exists(stage)) return;
        try
        {
            if (Directory.GetFiles(stage, "*", SearchOption.AllDirectories).Length == 0) Directory.Delete(stage, true);
            else
            {
                string trash = Path.Combine(Path.GetDirectoryName(stage), "_to_delete");
                NoReparse(trash);
                Directory.CreateDirectory(trash);
                Directory.Move(stage, Path.Combine(trash, Path.GetFileName(stage)));
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Matches running processes by engine name, then by full executable path inside the cache.
    /// Processes whose module cannot be read count as not matching.
    /// </summary>
    private static bool InUse(string cache)
    {
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(EngineExe)))
            using (p)
                try { if (string.Equals(p.MainModule.FileName, Path.Combine(cache, EngineExe), StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Returns the cache folder path after it holds every patched file, every base file present in
    /// the game folder, a UserData folder and the marker.
    /// </summary>
    private static string Prepare(MemoryStream payload, string game)
    {
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            List<Record> records = Records(zip);
            string cache = Path.Combine(game, CacheName), stage = cache + ".prepare-" + Guid.NewGuid().ToString("N");
            NoReparse(game); NoReparse(cache);
            if (InUse(cache)) throw new IOException("请先关闭正在运行的游戏，再启动补丁。");
            Directory.CreateDirectory(stage);
            try
            {
                var patched = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
                // Add throws on a duplicate name, but Records has already rejected duplicates
                // across both kinds.
                foreach (var record in records) if (record.Kind == "P") patched.Add(record.Name, record);
                var seenPatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.FullName == "_bgichs_manifest.tsv") continue;
                    Record record;
                    // Every archive entry except the manifest must be a listed P record, appear
                    // once and match the listed size.
                    if (!patched.TryGetValue(entry.FullName, out record) || !seenPatch.Add(entry.FullName) || entry.Length != record.Size)
                        throw new IOException("补丁资源清单不匹配：" + entry.FullName);
                    string current = PathIn(cache, record.Name);
                    // Files already correct in the cache are not extracted, so a repeat run stages
                    // only changed files.
                    if (!Same(current, record))
                    {
                        string temp = PathIn(stage, record.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(temp));
                        using (var input = entry.Open())
                        using (var output = File.Create(temp)) input.CopyTo(output);
                        if (!Same(temp, record)) throw new IOException("补丁资源损坏：" + record.Name);
                    }
                }
                // Catches P records that have no archive entry.
                if (seenPatch.Count != patched.Count) throw new IOException("补丁资源不完整");
                foreach (var record in records)
                {
                    if (record.Kind != "B") continue;
                    string source = PathIn(game, record.Name);
                    // Base files missing from the game folder are skipped without error.
                    if (File.Exists(source)) Link(source, PathIn(stage, record.Name), PathIn(cache, record.Name));
                }
                // A new cache is created by renaming the whole stage at once. An existing cache is
                // updated file by file so the UserData contents stay in place.
                if (!Directory.Exists(cache))
                {
                    Directory.CreateDirectory(Path.Combine(stage, "UserData"));
                    Directory.Move(stage, cache);
                }
                else
                {
                    foreach (var record in records)
                    {
                        string temp = PathIn(stage, record.Name);
                        if (!File.Exists(temp)) continue;
                        string target = PathIn(cache, record.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        Replace(temp, target);
                    }
                    Directory.CreateDirectory(Path.Combine(cache, "UserData"));
                }
                try { File.SetAttributes(cache, File.GetAttributes(cache) | FileAttributes.Hidden); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // The marker is written last and through a temporary file, so it appears only
                // after the cache update has finished and always holds a complete manifest hash.
                string marker = Path.Combine(cache, ".patch-ready"), tempMarker = marker + ".writing";
                NoReparse(tempMarker);
                File.WriteAllText(tempMarker, ManifestHash + "\n", new UTF8Encoding(false));
                Replace(tempMarker, marker);
                return cache;
            }
            finally { CleanupStage(stage); }
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool preparing = args.Length > 0 && args[0] == "--prepare-only";
        AutoYes = preparing;
        try
        {
            string exe = Assembly.GetExecutingAssembly().Location, game = Path.GetDirectoryName(exe);
            if (preparing && args.Length == 3 && args[1] == "--game-root") game = Path.GetFullPath(args[2]);
            else if (args.Length != (preparing ? 1 : 0)) throw new IOException("启动参数无效");
            string mutexName;
            // The mutex name uses the first 24 hex digits of the lowercased game path's hash, so
            // each game folder gets one mutex.
            using (var h = new MemoryStream(Encoding.UTF8.GetBytes(game.ToLowerInvariant()))) mutexName = Hash(h).Substring(0, 24);
            using (var mutex = new Mutex(false, "Local\\BGI_CHS4_" + mutexName))
            {
                // Fails at once rather than waiting. The mutex is held until the game exits, so a
                // second launch is refused.
                if (!mutex.WaitOne(0)) throw new IOException("补丁或游戏已经在运行");
                try
                {
                    string cache;
                    using (MemoryStream payload = Payload(exe)) cache = Prepare(payload, game);
                    if (preparing) { Console.WriteLine("PREPARED " + cache); return 0; }
                    var info = new ProcessStartInfo(Path.Combine(cache, EngineExe))
                    {
                        WorkingDirectory = cache,
                        UseShellExecute = false
                    };
                    // The launcher waits for the game and returns its exit code.
                    using (Process p = Process.Start(info)) { p.WaitForExit(); return p.ExitCode; }
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
        catch (Exception ex)
        {
            // Prepare-only mode reports errors on stderr with exit code 1 instead of showing a
            // dialog.
            if (preparing) { Console.Error.WriteLine(ex.Message); return 1; }
            MessageBox.Show(ex.Message, GameName + " 中文补丁", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
