/*
 * Defines the on-disk layout: baseDir/routes/<id>/<id>.rou for routes and
 * baseDir/vehicles/<id>/<id>.vel for every other kind, with meta.json next to the primary file.
 */
using System.IO;

namespace VelviNex.Shared.Packages;

public static class PackagePaths
{
    /// <summary>
    /// Any kind other than Routes maps to the vehicles folder and the .vel extension, so a new kind
    /// would share that layout.
    /// </summary>
    public static string GetFolderName(ContentKind kind)
        => kind == ContentKind.Routes ? "routes" : "vehicles";

    public static string GetPrimaryExtension(ContentKind kind)
        => kind == ContentKind.Routes ? ".rou" : ".vel";

    public static string GetKindRoot(string baseDir, ContentKind kind)
        => Path.Combine(baseDir, GetFolderName(kind));

    public static string GetPackageFolder(string baseDir, ContentKind kind, string id)
        => Path.Combine(GetKindRoot(baseDir, kind), id);

    public static string GetPrimaryFilePath(string folderPath, ContentKind kind, string id)
        => Path.Combine(folderPath, id + GetPrimaryExtension(kind));

    public static string GetMetaPath(string folderPath)
        => Path.Combine(folderPath, "meta.json");
}
