// Stand-in for the BGI game engine, a Windows game engine that can't be had here; built as the example game's BGI.exe.
// It prints the folder it runs in and each other file it sees there (relative name and first line), and exits 0.
using System;
using System.IO;

internal class BgiEngineStandIn
{
    private static int Main()
    {
        string root = Directory.GetCurrentDirectory(), self = typeof(BgiEngineStandIn).Assembly.Location;
        Console.WriteLine("BGI: " + root);
        foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            if (f != self)
                using (var reader = new StreamReader(f)) Console.WriteLine(f.Substring(root.Length + 1) + ": " + reader.ReadLine());
        return 0;
    }
}
