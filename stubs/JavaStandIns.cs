// Stand-in builder: compiles the stand-in Java programs under stubs/java with this machine's JDK
// when the stand-in starts (the game, the loaders' main classes, the Forge/NeoForge installer, the
// authlib-injector agent) and packs them, and the stand-in JRE, into jars and zips.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Aurora.Stubs;

public static class JavaStandIns
{
    public const string GameMain = "net.minecraft.client.main.Main";
    public const string FabricMain = "net.fabricmc.loader.impl.launch.knot.KnotClient";
    public const string QuiltMain = "org.quiltmc.loader.impl.launch.knot.KnotClient";
    public const string ForgeMain = "cpw.mods.bootstraplauncher.BootstrapLauncher";
    private const string InstallerMain = "net.minecraftforge.installer.SimpleInstaller";
    private const string AgentClass = "moe.yushi.authlibinjector.Premain";

    // A fixed entry time keeps the bytes, and so the hashes, the same from one start to the next.
    private static readonly DateTimeOffset EntryTime = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly Lazy<string> ClassesDir = new(Compile);

    /// <summary>The authlib-injector agent jar (a Java agent that does nothing).</summary>
    public static byte[] AuthlibAgentJar() => Jar(new[] { Class(AgentClass) }, premain: AgentClass);

    /// <summary>The client jar of a game version: the stand-in game and a version.json naming it.</summary>
    public static byte[] GameJar(string versionId) =>
        Jar(new[] { Class(GameMain), ("version.json", Encoding.UTF8.GetBytes($"{{\"id\":\"{versionId}\"}}")) }, GameMain);

    /// <summary>A loader jar holding one main class that hands on to the stand-in game.</summary>
    public static byte[] LoaderJar(string mainClass) => Jar(new[] { Class(mainClass) }, mainClass);

    /// <summary>The Forge/NeoForge installer for version <paramref name="id"/>, carrying its version json and libraries.</summary>
    public static byte[] InstallerJar(string id, byte[] versionJson, IEnumerable<(string Path, byte[] Bytes)> libraries) =>
        Jar(new[] { Class(InstallerMain), ("install.properties", Encoding.UTF8.GetBytes("id=" + id + "\n")), ("install.json", versionJson) }
            .Concat(libraries.Select(l => ("maven/" + l.Path, l.Bytes))), InstallerMain);

    /// <summary>
    /// The JRE zip: <c>top/bin/java.exe</c> and <c>javaw.exe</c> are shell scripts handing on to this
    /// machine's java; asked for its settings, one names its own folder as java.home, so two unpacked
    /// runtimes stay two.
    /// </summary>
    public static byte[] JreZip(string top)
    {
        var script = Encoding.UTF8.GetBytes("#!/bin/sh\n# stand-in JRE: hands on to this machine's java\n"
            + "case \"$1\" in -XshowSettings*) set -- -Djava.home=\"$(cd \"$(dirname \"$0\")/..\" && pwd)\" \"$@\";; esac\n"
            + "exec java \"$@\"\n");
        return Zip(new[] { ($"{top}/bin/java.exe", script), ($"{top}/bin/javaw.exe", script) }, executable: true);
    }

    public static byte[] Jar(IEnumerable<(string Name, byte[] Bytes)> entries, string? main = null, string? premain = null)
    {
        var manifest = "Manifest-Version: 1.0\r\n" + (main is null ? "" : $"Main-Class: {main}\r\n")
                       + (premain is null ? "" : $"Premain-Class: {premain}\r\n");
        return Zip(entries.Prepend(("META-INF/MANIFEST.MF", Encoding.UTF8.GetBytes(manifest))));
    }

    private static byte[] Zip(IEnumerable<(string Name, byte[] Bytes)> entries, bool executable = false)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, bytes) in entries)
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = EntryTime;
                if (executable)
                    entry.ExternalAttributes = (0x8000 | 0x1ED) << 16; // regular file, rwxr-xr-x
                using var stream = entry.Open();
                stream.Write(bytes);
            }
        }
        return buffer.ToArray();
    }

    private static (string Name, byte[] Bytes) Class(string name)
    {
        var path = name.Replace('.', '/') + ".class";
        return (path, File.ReadAllBytes(Path.Combine(ClassesDir.Value, path)));
    }

    /// <summary>Compiles stubs/java once into a temp folder keyed by a hash of the sources.</summary>
    private static string Compile()
    {
        var sourceDir = Path.Combine(AppContext.BaseDirectory, "java");
        var sources = Directory.GetFiles(sourceDir, "*.java", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
        var hash = Convert.ToHexStringLower(SHA1.HashData(sources
            .SelectMany(f => Encoding.UTF8.GetBytes(Path.GetRelativePath(sourceDir, f)).Concat(File.ReadAllBytes(f))).ToArray()));
        var target = Path.Combine(Path.GetTempPath(), "aurora-stubs-java-" + hash[..16]);
        if (Directory.Exists(target))
            return target;

        var work = target + "-" + Guid.NewGuid().ToString("N");
        var psi = new ProcessStartInfo("javac") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "--release", "8", "-nowarn", "-d", work }.Concat(sources))
            psi.ArgumentList.Add(arg);
        using var javac = Process.Start(psi)!;
        var errors = javac.StandardError.ReadToEndAsync();
        var output = javac.StandardOutput.ReadToEnd();
        javac.WaitForExit();
        if (javac.ExitCode != 0)
            throw new InvalidOperationException("javac failed: " + output + errors.Result);
        try { Directory.Move(work, target); }
        catch (IOException) { Directory.Delete(work, true); } // another stand-in got there first
        return target;
    }
}
