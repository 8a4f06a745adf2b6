/*
 * Small file helpers shared by the repository and the Java service: full paths, folders made on
 * demand, and text or JSON written through a temporary file so a crash never leaves half a file.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Aurora.Core;

public static class FileUtil
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>去掉首尾空白并转成绝对路径。</summary>
    public static string NormalizePath(string path) => Path.GetFullPath(path.Trim());

    public static void EnsureDirectory(string directory) => Directory.CreateDirectory(directory);

    public static void EnsureFileDirectory(string filePath)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    /// <summary>先写 .tmp 再替换目标文件。</summary>
    public static void WriteAllTextAtomic(string path, string text)
    {
        EnsureFileDirectory(path);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>读取 JSON 文件；文件不存在或内容损坏时返回 fallback。</summary>
    public static JsonNode? ReadJsonNode(string path, JsonNode? fallback)
    {
        try
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) ?? fallback : fallback;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return fallback;
        }
    }

    public static void WriteJsonNode(string path, JsonNode json) => WriteAllTextAtomic(path, json.ToJsonString(Indented));
}
