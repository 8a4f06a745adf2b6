/*
 * Lists the mod jars in a folder and reads each one's display details, and it enables, disables,
 * renames or deletes them. Scan and Read turn files into ModEntry records through ReadEntry.
 * ReadEntry opens the jar as a zip and tries the Fabric, Quilt, mods.toml and mcmod.info metadata
 * formats in that order. If none of them gives a name, the file name is used instead. Enabled
 * state lives only in the file name: a trailing .disabled means disabled. Every file move goes
 * through EnsureUniquePath, so an existing file is never overwritten.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Aurora.Core;

/// <summary>游戏目录里的一个模组文件。</summary>
public sealed record ModEntry(
    string FileName,         // 磁盘上的文件名（可能带 .disabled 后缀）
    string Path,             // 完整路径
    bool Enabled,
    string Name,             // 显示名（优先取模组自身声明的名称）
    string Version,          // 模组声明的版本（读不到则为 "未知"）
    string? Author = null,   // 作者（读不到则为 null）
    string? Description = null,
    long Size = 0);

/// <summary>扫描游戏目录里的模组并管理启用 / 禁用状态。</summary>
public sealed class ModManager
{
    private const string DisabledSuffix = ".disabled";

    /// <summary>扫描目录里的模组文件。</summary>
    public List<ModEntry> Scan(string directory)
    {
        var list = new List<ModEntry>();
        // A blank or missing directory yields an empty list instead of an exception.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return list;

        foreach (var file in Directory.EnumerateFiles(directory))
        {
            // Files that are not .jar or .jar.disabled, in any letter case, are skipped.
            if (!IsModFile(file))
                continue;
            // A file that throws an IO or access error while being read is left out, so one locked
            // jar does not fail the whole scan.
            try
            {
                list.Add(ReadEntry(file));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Sorting is by display name and then by file name, both ignoring case. This gives a
        // stable order when two mods declare the same name.
        return list
            .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(e => e.FileName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>读取单个模组文件。</summary>
    public ModEntry Read(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new LauncherException($"模组文件不存在：{path}");
        return ReadEntry(path);
    }

    /// <summary>启用模组。模组已经是启用状态时什么都不做。</summary>
    public ModEntry Enable(ModEntry entry) => SetEnabled(entry, true);

    /// <summary>禁用模组。模组已经是禁用状态时什么都不做。</summary>
    public ModEntry Disable(ModEntry entry) => SetEnabled(entry, false);

    /// <summary>把模组设为启用或禁用。</summary>
    public ModEntry SetEnabled(ModEntry entry, bool enabled)
    {
        if (entry is null)
            throw new LauncherException("模组条目不能为空。");
        if (!File.Exists(entry.Path))
            throw new LauncherException($"模组文件不存在：{entry.Path}");
        // When the state already matches, nothing moves, and the file is read again so the caller
        // gets a fresh entry.
        if (entry.Enabled == enabled)
            return ReadEntry(entry.Path);

        // Enabling cuts the last nine characters, the length of .disabled. For example,
        // mods/a.jar.disabled becomes mods/a.jar, and disabling appends the suffix again.
        var target = enabled
            ? entry.Path[..^DisabledSuffix.Length]   // 去掉 .disabled，启用
            : entry.Path + DisabledSuffix;           // 加上 .disabled，禁用
        // If mods/a.jar already exists, the target becomes mods/a (2).jar, because File.Move
        // throws when the destination exists.
        target = EnsureUniquePath(target);
        File.Move(entry.Path, target);
        return ReadEntry(target);
    }

    /// <summary>重命名模组文件。</summary>
    public ModEntry Rename(ModEntry entry, string newFileName)
    {
        if (entry is null)
            throw new LauncherException("模组条目不能为空。");
        if (!File.Exists(entry.Path))
            throw new LauncherException($"模组文件不存在：{entry.Path}");
        if (string.IsNullOrWhiteSpace(newFileName))
            throw new LauncherException("新的文件名不能为空。");

        // Any folder part of the input is dropped and invalid characters are replaced, so the file
        // always stays in the mod's own directory.
        var name = SanitizeFileName(newFileName);
        if (name.Length == 0)
            throw new LauncherException("新的文件名不合法。");

        // 用户输入的文件名可能带 .disabled 后缀，下面的逻辑会按当前
        // 启用状态重新补上该后缀，所以这里先去掉它，避免重复
        var hasDisabled = name.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
        if (hasDisabled)
            name = name[..^DisabledSuffix.Length];
        // With input Cool.JAR on a disabled mod, the name keeps that spelling and gains only the
        // suffix, giving Cool.JAR.disabled.
        if (!name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            name += ".jar";   // 只保证以 .jar 结尾；大小写和其他写法原样保留
        if (!entry.Enabled)
            name += DisabledSuffix;

        var target = Path.Combine(Path.GetDirectoryName(entry.Path)!, name);
        // The paths are compared ignoring case, so a name that differs only in letter case counts
        // as unchanged and nothing is moved.
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(entry.Path), StringComparison.OrdinalIgnoreCase))
            return ReadEntry(entry.Path);   // 文件名没变
        target = EnsureUniquePath(target);
        File.Move(entry.Path, target);
        return ReadEntry(target);
    }

    /// <summary>删除模组文件。</summary>
    public void Delete(ModEntry entry)
    {
        if (entry is null)
            throw new LauncherException("模组条目不能为空。");
        // A file that is already gone is ignored, not reported.
        if (File.Exists(entry.Path))
            File.Delete(entry.Path);
    }

    /// <summary>是否是模组文件（.jar 或已禁用的 .jar.disabled）。</summary>
    public static bool IsModFile(string path)
    {
        var name = Path.GetFileName(path);
        return name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".jar" + DisabledSuffix, StringComparison.OrdinalIgnoreCase);
    }

    public static ModEntry ReadEntry(string path)
    {
        var info = new FileInfo(path);
        var fileName = info.Name;
        // The state comes only from the suffix. With Foo.jar.disabled, enabled is false, baseName
        // is Foo.jar after the suffix is cut and Foo after the .jar is cut.
        var enabled = !fileName.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
        var baseName = enabled ? fileName : fileName[..^DisabledSuffix.Length];
        if (baseName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            baseName = baseName[..^4];

        // A null result means no usable metadata. The display name then falls back to baseName,
        // and the version falls back to the literal placeholder.
        var meta = TryReadMetadata(path);
        return new ModEntry(
            FileName: fileName,
            Path: info.FullName,
            Enabled: enabled,
            Name: string.IsNullOrWhiteSpace(meta?.Name) ? baseName : meta!.Name!.Trim(),
            Version: string.IsNullOrWhiteSpace(meta?.Version) ? "未知" : meta!.Version!.Trim(),
            Author: meta?.Author,
            Description: meta?.Description,
            Size: info.Exists ? info.Length : 0);
    }

    // ------------------------------------------------------------------
    //  模组元数据。各加载器各有一套格式：Fabric 是 fabric.mod.json，
    //  Quilt 是 quilt.mod.json，Forge / NeoForge 是 META-INF/mods.toml 或旧版的 mcmod.info
    // ------------------------------------------------------------------

    private static Metadata? TryReadMetadata(string path)
    {
        try
        {
            // The archive is disposed before returning. The first format that yields a name wins,
            // so a jar with both fabric.mod.json and mods.toml reports the Fabric data.
            using var zip = ZipFile.OpenRead(path);
            return TryFabric(zip) ?? TryQuilt(zip) ?? TryModsToml(zip) ?? TryMcmodInfo(zip);
        }
        catch (InvalidDataException)
        {
            // Each of these failures gives null, so ReadEntry still builds an entry from the file
            // name.
            return null;              // 不是有效的 zip
        }
        catch (IOException)
        {
            return null;              // 文件被占用等 IO 问题
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;              // 元数据本身损坏不应导致整个模组列表加载失败
        }
    }

    private static Metadata? TryFabric(ZipArchive archive)
    {
        if (ReadJsonEntry(archive, "fabric.mod.json") is not JsonObject root)
            return null;

        var authors = new List<string>();
        // Authors can be objects with a name field or plain strings. Values that cannot be read as
        // strings throw and are skipped.
        if (root["authors"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                if (node is null) continue;
                // 作者既可以是对象 { "name": ...}，也可以直接是字符串
                if (node is JsonObject o)
                {
                    var name = o.Str("name", "");
                    if (name.Length > 0)
                        authors.Add(name);
                }
                else
                {
                    try
                    {
                        var s = node.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(s))
                            authors.Add(s);
                    }
                    catch (InvalidOperationException) { }
                    catch (FormatException) { }
                }
            }
        }
        // The single author field is used only when the authors array gave nobody.
        if (authors.Count == 0)
        {
            var author = root.Str("author", "");
            if (author.Length > 0)
                authors.Add(author);
        }

        // The name is read with the id as its fallback value. If both are blank, null is returned
        // so the next format is tried.
        var modName = root.Str("name", root.Str("id", ""));
        if (string.IsNullOrWhiteSpace(modName))
            return null;
        return new Metadata(
            Clean(modName),
            Clean(root.Str("version", "")),
            CleanAuthors(authors),
            CleanDescription(root.Str("description", "")));
    }

    /// <summary>quilt.mod.json —— Quilt 加载器的模组元数据，格式比 Fabric 的多一层嵌套。</summary>
    private static Metadata? TryQuilt(ZipArchive archive)
    {
        if (ReadJsonEntry(archive, "quilt.mod.json") is not JsonObject root)
            return null;
        // The metadata object is taken from quilt_loader.metadata first, then from a top-level
        // metadata object.
        var meta = root.Obj("quilt_loader")?.Obj("metadata") ?? root.Obj("metadata");   // 浅层格式也存在
        if (meta is null)
            return null;

        var authors = new List<string>();
        // Contributors map names to roles. Only the keys are kept as authors.
        if (meta["contributors"] is JsonObject contributors)
        {
            foreach (var kv in contributors)   // { "名字" : "角色", ... }
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    authors.Add(kv.Key);
        }
        var name = meta.Str("name", meta.Str("id", ""));
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return new Metadata(
            Clean(name),
            Clean(meta.Str("version", "")),
            CleanAuthors(authors),
            CleanDescription(meta.Str("description", "")));
    }

    private static Metadata? TryModsToml(ZipArchive archive)
    {
        // Forge 1.13+ / NeoForge 的 META-INF 下叫 mods.toml；NeoForge 有时用 neoforge.mods.toml
        var text = ReadTextEntry(archive, "META-INF/mods.toml") ?? ReadTextEntry(archive, "META-INF/neoforge.mods.toml");
        // This is a line-based reader, not a full TOML parser. It handles only key = value pairs,
        // quoted values and triple-quoted multi-line strings.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string? modId = null, displayName = null, version = null, authors = null, description = null;
        var inMods = false;
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            // 只读取数组表 [[mods]] 里的字段
            if (line.StartsWith("[[", StringComparison.Ordinal))
                inMods = line.Contains("mods", StringComparison.OrdinalIgnoreCase);
            else if (line[0] == '[')
            {
                if (!line.StartsWith("[[", StringComparison.Ordinal))
                    inMods = false;
            }
            else if (inMods)
            {
                var eq = line.IndexOf('=');
                // Lines without an equals sign, or that start with one, are not key-value pairs.
                if (eq <= 0) continue;
                var key = line[..eq].Trim();
                var value = line[(eq + 1)..].Trim();

                // 多行字符串：''' 或 """
                if (value.StartsWith("'''", StringComparison.Ordinal) || value.StartsWith("\"\"\"", StringComparison.Ordinal))
                {
                    var quote = value[..3];
                    var sb = new System.Text.StringBuilder(value[3..]);
                    // Lines are appended until the closing quote appears or the text ends. For
                    // example, description='''Adds things followed by more''' gives Adds things, a
                    // newline, then more. Clean later joins this into one line.
                    while (!sb.ToString().Contains(quote, StringComparison.Ordinal) && i + 1 < lines.Length)
                    {
                        i++;
                        sb.Append('\n').Append(lines[i]);
                    }
                    var content = sb.ToString();
                    var end = content.IndexOf(quote, StringComparison.Ordinal);
                    value = (end >= 0 ? content[..end] : content).Trim();
                }
                else if (value.Length >= 2
                    && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
                {
                    // Only matching outer quotes are removed. Escape sequences inside are left as
                    // they are.
                    value = value[1..^1];
                }

                // A later occurrence overwrites an earlier one. With several mods tables, each
                // field keeps the last value seen.
                switch (key)
                {
                    case "modId": modId = value; break;
                    case "displayName": displayName = value; break;
                    case "version": version = value; break;
                    case "authors": authors = value; break;
                    case "description": description = value; break;
                }
            }
        }

        // displayName is preferred over modId.
        var modName = !string.IsNullOrWhiteSpace(displayName) ? displayName : modId;
        if (string.IsNullOrWhiteSpace(modName))
            return null;
        // Authors here is one free-text string, so it is wrapped in an array to share the cleaning
        // step.
        return new Metadata(Clean(modName), Clean(version), CleanAuthors(new[] { authors ?? "" }), CleanDescription(description));
    }

    private static Metadata? TryMcmodInfo(ZipArchive archive)
    {
        if (ReadJsonEntry(archive, "mcmod.info") is not JsonNode root)
            return null;
        // mcmod.info is either a bare array of mod objects or an object holding a modList array.
        // Only the first mod is used in both cases.
        JsonObject? info = root switch
        {
            JsonArray arr when arr.Count > 0 => arr[0] as JsonObject,
            JsonObject obj => obj["modList"] is JsonArray list && list.Count > 0 ? list[0] as JsonObject : null,
            _ => null
        };
        if (info is null)
            return null;

        var authors = new List<string>();
        if (info["authorList"] is JsonArray authorList)
        {
            foreach (var node in authorList)
            {
                if (node is null) continue;
                // 非字符串的作者项跳过，不让整个模组列表读取失败（与 fabric.mod.json 一致）
                var s = node is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
                if (!string.IsNullOrWhiteSpace(s))
                    authors.Add(s);
            }
        }
        if (authors.Count == 0)
        {
            var author = info.Str("author", "");
            if (author != null && author.Length > 0)
                authors.Add(author);
        }
        var name = info.Str("name", info.Str("modid", ""));
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return new Metadata(
            Clean(name),
            Clean(info.Str("version", "")),
            CleanAuthors(authors),
            CleanDescription(info.Str("description", "")));
    }

    private static JsonNode? ReadJsonEntry(ZipArchive archive, string name)
    {
        var entry = FindEntry(archive, name);
        if (entry is null)
            return null;
        using var stream = entry.Open();
        // A byte order mark, if present, picks the encoding; otherwise UTF-8 is used.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var text = reader.ReadToEnd();
        // Empty entries and invalid JSON both give null, the same as a missing entry.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string? ReadTextEntry(ZipArchive archive, string name)
    {
        var entry = FindEntry(archive, name);
        if (entry is null)
            return null;
        using var stream = entry.Open();
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Backslashes are turned into slashes and case is ignored, so META-INF\MODS.TOML matches
    /// META-INF/mods.toml.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string name)
        => archive.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase));

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// This matches the section sign together with the one character after it, so a colour code is
    /// removed as a pair.
    /// </summary>
    private static readonly Regex FormattingCode = new("§.", RegexOptions.Compiled);

    private sealed record Metadata(string? Name, string? Version, string? Author, string? Description);

    private static string? CleanAuthors(IEnumerable<string> authors)
    {
        // Each name is cleaned and blank ones are dropped. Duplicates are removed ignoring case,
        // keeping the first spelling. For example, Alex, alex with a trailing space, and §aBob
        // give Alex、Bob.
        var list = authors.Select(a => Clean(a)).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return list.Count > 0 ? string.Join("、", list) : null;
    }

    /// <summary>清理模组声明里常出现的 Minecraft 颜色格式码（§）和多余空白。</summary>
    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Formatting codes are removed before trimming and whitespace runs are collapsed. For
        // example, two spaces, §6My, two spaces, Mod and a newline become My Mod.
        var s = Whitespace.Replace(FormattingCode.Replace(value, "").Trim(), " ");
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// This cleans the text first, then limits the length. A 350-character description becomes its
    /// first 300 characters plus an ellipsis.
    /// </summary>
    private static string? CleanDescription(string? value)
    {
        var s = Clean(value);
        if (s is null)
            return null;
        // 截断过长的描述，避免界面被撑爆
        return s.Length > 300 ? s[..300] + "…" : s;
    }

    private static string SanitizeFileName(string name)
    {
        // Backslashes become slashes so that GetFileName keeps only the last segment. For example,
        // sub\x.jar becomes x.jar.
        var s = Path.GetFileName(name.Replace('\\', '/').Trim());
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        // Trailing dots are removed after the replacements. If nothing is left, Rename rejects the
        // name.
        return s.Trim().TrimEnd('.');
    }

    private static string EnsureUniquePath(string path)
    {
        if (!File.Exists(path))
            return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        var hasDisabled = name.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
        // The .disabled suffix and a .jar extension are kept outside the counter. For example,
        // foo.jar.disabled becomes foo (2).jar.disabled, while foo.zip becomes foo.zip (2).
        var baseName = hasDisabled ? name[..^DisabledSuffix.Length] : name;
        var ext = Path.GetExtension(baseName);
        if (ext.Equals(".jar", StringComparison.OrdinalIgnoreCase))
            baseName = baseName[..^ext.Length];
        else
            ext = "";

        // Counters 2 through 999 are tried in order, and the first free name is returned. If all
        // are taken, the method throws instead of overwriting.
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName} ({i}){ext}{(hasDisabled ? DisabledSuffix : "")}");
            if (!File.Exists(candidate))
                return candidate;
        }
        throw new LauncherException($"无法生成唯一的文件名：{path}");
    }
}
