/*
 * Tests ModManager against a temporary mods folder filled with small jars built on the fly. Scan
 * and Read must turn Fabric, Quilt, Forge/NeoForge TOML and mcmod.info metadata into one mod
 * record, falling back to the file name. Enable, Disable and Rename move a file between name.jar
 * and name.jar.disabled, adding " (2)" instead of overwriting. Each operation returns a new
 * record, and an old record whose file has moved becomes unusable.
 */
using System.IO.Compression;
using Aurora.Core;

namespace Aurora.Tests;

public sealed class ModManagerTests : IDisposable
{
    private readonly string _mods = Directory.CreateTempSubdirectory("aurora-mods-").FullName;
    private readonly ModManager _manager = new();

    public void Dispose() => Directory.Delete(_mods, true);

    /// <summary>
    /// A null entry writes a file that is not a zip. Otherwise the jar holds one metadata entry
    /// plus a class entry. The default text is a Fabric JSON whose id is the file name without its
    /// extension.
    /// </summary>
    private string Jar(string fileName, string? entry = "fabric.mod.json", string? text = null)
    {
        var path = Path.Combine(_mods, fileName);
        if (entry is null)
        {
            File.WriteAllText(path, "not a zip");
            return path;
        }

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry(entry).Open()))
            w.Write(text ?? $$"""{"id":"{{Path.GetFileNameWithoutExtension(fileName)}}","version":"1.0"}""");
        zip.CreateEntry("net/example/Mod.class");
        return path;
    }

    /// <summary>
    /// Cases expected to yield the name, version, author and description shown, with "未知" where
    /// there is no version. In the first case, formatting codes and extra whitespace are stripped
    /// from the name, and the author comes out as just "JellySquid". Quilt contributor names are
    /// joined with "、". The TOML description's CRLF lines become one line. mcmod.info is read both
    /// as a bare array and as a modList object. Broken JSON and a non-zip fall back to "mymod".
    /// </summary>
    [Theory]
    [InlineData("fabric.mod.json", """{"id":"sodium","name":" §aSodium  Mod\n","version":"0.5.3","authors":["JellySquid",{"name":"jellysquid "},3,{"contact":{}}],"description":"Fast"}""",
        "Sodium Mod", "0.5.3", "JellySquid", "Fast")]
    [InlineData("fabric.mod.json", """{"id":"lithium","author":"CaffeineMC"}""", "lithium", "未知", "CaffeineMC", null)]
    [InlineData("quilt.mod.json", """{"quilt_loader":{"metadata":{"name":"QSL","version":"6.0","contributors":{"Alice":"Owner","Bob":"Dev"},"description":"d"}}}""",
        "QSL", "6.0", "Alice、Bob", "d")]
    [InlineData("quilt.mod.json", """{"metadata":{"id":"qfapi"}}""", "qfapi", "未知", null, null)]
    [InlineData("META-INF/mods.toml", "modLoader=\"javafml\"\n[[mods]] #main\nmodId=\"jei\"\nversion=\"15.2.0\"\ndisplayName=\"Just Enough Items\"\nauthors='mezz'\ndescription='''\r\nJEI is an item\r\nviewer'''\n[[dependencies.jei]]\nmodId=\"forge\"\nversion=\"[47,)\"\n",
        "Just Enough Items", "15.2.0", "mezz", "JEI is an item viewer")]
    [InlineData("META-INF/neoforge.mods.toml", "# comment\n[[mods]]\nmodId = \"neoexample\"\n[[dependencies.neoexample]]\n", "neoexample", "未知", null, null)]
    [InlineData("mcmod.info", """[{"modid":"journeymap","name":"JourneyMap","version":"5.7","authorList":["techbrew",7],"description":"map"}]""",
        "JourneyMap", "5.7", "techbrew", "map")]
    [InlineData("mcmod.info", """{"modListVersion":2,"modList":[{"modid":"ic2","version":"2.8","author":"Player"}]}""", "ic2", "2.8", "Player", null)]
    [InlineData("fabric.mod.json", "{ broken", "mymod", "未知", null, null)]   // unreadable metadata: the file name
    [InlineData(null, null, "mymod", "未知", null, null)]                       // not a zip at all
    public void ScanReadsEachMetadataFormat(string? entry, string? text, string name, string version, string? author, string? description)
    {
        Jar("mymod.jar", entry, text);
        // A non-jar file in the folder must be skipped, so Scan yields exactly one mod.
        File.WriteAllText(Path.Combine(_mods, "readme.txt"), "not a mod");

        var mod = Assert.Single(_manager.Scan(_mods));

        Assert.Equal((name, version, author, description), (mod.Name, mod.Version, mod.Author, mod.Description));
        // Size is compared with the file's actual length. A .jar with no .disabled suffix counts
        // as enabled.
        Assert.Equal(("mymod.jar", true, new FileInfo(mod.Path).Length), (mod.FileName, mod.Enabled, mod.Size));
    }

    [Fact]
    public void EnableAndDisableMoveTheFileWithoutOverwriting()
    {
        var a = _manager.Read(Jar("a.jar"));
        // A disabled copy already holds a.jar.disabled, so later moves must pick other names.
        Jar("a.jar.disabled", text: """{"id":"older-a"}""");

        // a.jar is taken, so enabling the disabled copy lands on "a (2).jar". Name comes from the
        // metadata id older-a.
        var older = _manager.Enable(_manager.Read(Path.Combine(_mods, "a.jar.disabled")));
        Assert.Equal(("a (2).jar", true, "older-a"), (older.FileName, older.Enabled, older.Name));

        // a.jar.disabled is recreated, so disabling a.jar cannot use that name either. The suffix
        // goes after the numbered base: "a (2).jar.disabled".
        Jar("a.jar.disabled", text: """{"id":"third"}""");
        var disabled = _manager.Disable(a);
        Assert.Equal(("a (2).jar.disabled", false, "a"), (disabled.FileName, disabled.Enabled, disabled.Name));
        // Disabling an already-disabled record returns an equal record and leaves the files alone.
        Assert.Equal(disabled, _manager.Disable(disabled));   // already disabled: nothing moves
        Assert.Equal(new[] { "a (2).jar", "a (2).jar.disabled", "a.jar.disabled" },
            _manager.Scan(_mods).Select(m => m.FileName).Order(StringComparer.Ordinal));

        // The old record still points at a.jar, which no longer exists, so Enable throws.
        Assert.Throws<LauncherException>(() => _manager.Enable(a));   // its file has moved
    }

    /// <summary>
    /// Cases: a directory part in the new name is dropped and .jar is added. A name that already
    /// ends in .jar.disabled is kept, whatever its letter case. A taken target gets " (2)", and a
    /// disabled mod keeps its .disabled suffix. A name that differs only in case leaves the file
    /// where it is.
    /// </summary>
    [Theory]
    [InlineData("mod.jar", "sub\\New Name", "New Name.jar")]
    [InlineData("mod.jar.disabled", "Cool.JAR.disabled", "Cool.JAR.disabled")]
    [InlineData("mod.jar", "taken", "taken (2).jar")]
    [InlineData("mod.jar.disabled", "taken.jar", "taken (2).jar.disabled")]
    [InlineData("mod.jar", "MOD.jar", "mod.jar")]   // only the letter case differs: left as it is
    public void RenameKeepsTheStateSuffixAndNeverOverwrites(string fileName, string newName, string expected)
    {
        // These two occupy the targets for the collision cases: taken.jar when enabled and
        // taken.jar.disabled when disabled.
        Jar("taken.jar");
        Jar("taken.jar.disabled");
        var mod = _manager.Read(Jar(fileName));

        var renamed = _manager.Rename(mod, newName);

        Assert.Equal((expected, fileName.EndsWith(".jar")), (renamed.FileName, renamed.Enabled));
        Assert.True(File.Exists(renamed.Path));
        // The old path survives only when the rename left the file in place.
        Assert.Equal(expected == fileName, File.Exists(mod.Path));
        Assert.Equal(_mods, Path.GetDirectoryName(renamed.Path));
        // taken.jar, taken.jar.disabled and the mod itself: three files means the rename overwrote
        // nothing.
        Assert.Equal(3, Directory.GetFiles(_mods).Length);   // nothing overwritten
    }

    [Fact]
    public void RenameRejectsEmptyNamesAndDeleteRemovesTheFileOnce()
    {
        var mod = _manager.Read(Jar("mod.jar"));
        // A blank name and a name that reduces to ".." are both rejected.
        Assert.Throws<LauncherException>(() => _manager.Rename(mod, " "));
        Assert.Throws<LauncherException>(() => _manager.Rename(mod, "sub/.."));

        _manager.Delete(mod);
        Assert.False(File.Exists(mod.Path));
        // A second Delete of a file that is already gone returns quietly, but Read of that path
        // still throws.
        _manager.Delete(mod);   // already gone: no error
        Assert.Throws<LauncherException>(() => _manager.Read(mod.Path));
    }
}
