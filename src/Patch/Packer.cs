/*
 * Builds a self-extracting patch by writing the launcher EXE's bytes, then a zip, then a trailer.
 * The zip holds a tab-separated manifest and every translated file. The manifest lists each
 * translated file and each original game file it does not replace, with size and SHA-256. The
 * trailer lets a reader find and check the zip from the output's end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

internal class BgiChsPacker
{
    private static string Name(string root, string file)
    {
        // Assumes file lies under root, e.g. root "C:\p" and file "C:\p\a\b.txt" give "a/b.txt".
        return file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
    }

    private static string Line(string kind, string root, string file)
    {
        using (var f = File.OpenRead(file))
        using (var hasher = SHA256.Create())
            return kind + "\t" + Name(root, file) + "\t" + f.Length + "\t" + BitConverter.ToString(hasher.ComputeHash(f)).Replace("-", "").ToLowerInvariant() + "\n";
    }

    private static int Main(string[] args)
    {
        // The fifth argument, the cache directory name, must start with a dot.
        if (args.Length != 7 || !args[4].StartsWith("."))
        {
            Console.Error.WriteLine("用法：Packer.exe <启动器 EXE> <输出 EXE> <游戏名> <引擎 EXE> <.缓存目录名> <译文目录> <原版游戏目录>");
            return 1;
        }
        try
        {
            // Trimming trailing slashes keeps Name's root.Length + 1 offset skipping exactly one
            // separator.
            string patch = Path.GetFullPath(args[5]).TrimEnd('/', '\\'), game = Path.GetFullPath(args[6]).TrimEnd('/', '\\');
            string[] patchFiles = Directory.GetFiles(patch, "*", SearchOption.AllDirectories), gameFiles = Directory.GetFiles(game, "*", SearchOption.AllDirectories);
            var manifest = new StringBuilder("#GAME\t" + args[2] + "\n#ENGINE\t" + args[3] + "\n#CACHE\t" + args[4] + "\n");
            var patched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in patchFiles)
            {
                patched.Add(Name(patch, f));
                manifest.Append(Line("P", patch, f));
            }
            // A game file whose relative name matches a patch file, ignoring case, is skipped, so
            // that name is listed once, as P.
            foreach (string f in gameFiles) if (!patched.Contains(Name(game, f))) manifest.Append(Line("B", game, f));
            var zipData = new MemoryStream();
            // leaveOpen keeps zipData usable after disposal, which writes the central directory
            // needed before ToArray.
            using (var zip = new ZipArchive(zipData, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("_bgichs_manifest.tsv").Open(), new UTF8Encoding(false))) writer.Write(manifest);
                foreach (string f in patchFiles)
                    using (var output = zip.CreateEntry(Name(patch, f)).Open())
                    using (var input = File.OpenRead(f)) input.CopyTo(output);
            }
            byte[] launcher = File.ReadAllBytes(args[0]), payload = zipData.ToArray();
            using (var writer = new BinaryWriter(File.Create(args[1])))
            using (var hasher = SHA256.Create())
            {
                writer.Write(launcher);
                writer.Write(payload);
                // Trailer: 8 marker bytes, two little-endian 8-byte lengths, and a 32-byte hash,
                // 56 bytes in all.
                writer.Write(Encoding.ASCII.GetBytes("BGICHS4!"));
                writer.Write((long)launcher.Length);
                writer.Write(payload.LongLength);
                writer.Write(hasher.ComputeHash(payload));
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
