using System.IO.Compression;
using System.Text;

namespace Core.Tests.Packages;

internal static class PackageZip
{
    /// <summary>Writes a zip with the given entries (name, text); a null text writes no entry.</summary>
    public static string Write(string path, params (string Name, string? Text)[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries.Where(e => e.Text != null))
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(Encoding.UTF8.GetBytes(text!));
        }
        return path;
    }

    /// <summary>A route package: meta.json with the id and the primary .rou at the root.</summary>
    public static string Route(string path, string id, string content = "route") =>
        Write(path, ("meta.json", $"{{\"id\":\"{id}\"}}"), (id + ".rou", content));
}
