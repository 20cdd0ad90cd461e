/*
 * Installs a downloaded package zip into BaseDir/<kind folder>/<id>, replacing any earlier copy.
 * InstallFromZip first checks the file, the normalized id and an optional SHA-256, then validates
 * the zip's meta.json and primary file, extracts into a uniquely named staging folder, hoists a
 * nested primary file to the root when allowed, and validates the extracted folder again. Only
 * then is the old folder moved aside to a backup, staging moved into place and the backup deleted;
 * the finally block removes any staging or backup folder still left.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;

namespace VelviNex.Shared.Packages;

/// <summary>
/// ExpectedId is normalized before use, so "Bus A" and "bus a" name the same folder.
/// </summary>
public sealed class PackageInstallRequest
{
    public required string ZipPath { get; init; }
    public required string BaseDir { get; init; }
    public required ContentKind Kind { get; init; }
    public required string ExpectedId { get; init; }
    public string? ExpectedZipSha256 { get; init; }
    public bool RequireMetaJson { get; init; } = true;
    public bool RequirePrimaryAtRoot { get; init; } = true;
    /// <summary>
    /// Only the checks before extraction build their exception through this; failures in the
    /// validation steps inside the try surface as InvalidOperationException or whatever the called
    /// method throws.
    /// </summary>
    public Func<string, Exception>? ErrorFactory { get; init; }
}

public sealed record PackageInstallResult(
    string InstalledId,
    string InstalledFolderPath,
    string PrimaryFilePath);

public static class PackageInstaller
{
    public static PackageInstallResult InstallFromZip(PackageInstallRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!File.Exists(request.ZipPath))
            throw CreateError(request, $"Zip não encontrado: {request.ZipPath}");

        var expectedId = PackageId.Normalize(request.Kind, request.ExpectedId);
        if (string.IsNullOrWhiteSpace(expectedId))
            throw CreateError(request, "Id esperado inválido.");

        // The computed hash is lowercase hex, so the comparison ignores case to accept an
        // uppercase expected value; a null or blank expected hash skips the check.
        if (!string.IsNullOrWhiteSpace(request.ExpectedZipSha256) &&
            !string.Equals(ComputeFileSha256(request.ZipPath), request.ExpectedZipSha256, StringComparison.OrdinalIgnoreCase))
            throw CreateError(request, $"SHA256 do zip divergente para {Path.GetFileName(request.ZipPath)}.");

        Directory.CreateDirectory(request.BaseDir);
        Directory.CreateDirectory(PackagePaths.GetKindRoot(request.BaseDir, request.Kind));

        var finalFolder = PackagePaths.GetPackageFolder(request.BaseDir, request.Kind, expectedId);
        // Staging and backup sit directly under BaseDir, not under the kind folder, and each
        // carries a fresh GUID so repeated installs of the same id never reuse a name.
        var staging = Path.Combine(request.BaseDir, $".staging_{expectedId}_{Guid.NewGuid():N}");
        var backup = Path.Combine(request.BaseDir, $".bak_{expectedId}_{Guid.NewGuid():N}");

        try
        {
            ValidateZipContract(request.ZipPath, request.Kind, expectedId, request.RequireMetaJson);
            PackageExtractor.ExtractZipSafe(request.ZipPath, staging, cleanDestination: false);
            // Hoisting has to run before ValidateInstalledFolder, which demands the exact
            // <id><ext> file at the staging root.
            EnsurePrimaryAtRootIfNeeded(staging, request.Kind, expectedId, request.RequirePrimaryAtRoot);
            ValidateInstalledFolder(staging, request.Kind, expectedId, request.RequireMetaJson);

            if (Directory.Exists(finalFolder))
            {
                // If the old folder cannot be moved aside it is deleted instead, best effort; in
                // that case there is no backup to restore if the next move fails.
                try { Directory.Move(finalFolder, backup); }
                catch
                {
                    try { Directory.Delete(finalFolder, recursive: true); } catch { }
                }
            }

            // If this move throws, the old content is moved back from the backup folder before
            // the error goes on, rather than left there for the finally block to delete.
            try { Directory.Move(staging, finalFolder); }
            catch
            {
                if (Directory.Exists(backup) && !Directory.Exists(finalFolder))
                    Directory.Move(backup, finalFolder);
                throw;
            }
            // The finally block repeats this delete, which does no harm because TryDeleteDirectory
            // checks that the folder exists first.
            TryDeleteDirectory(backup);

            return new PackageInstallResult(
                InstalledId: expectedId,
                InstalledFolderPath: finalFolder,
                PrimaryFilePath: PackagePaths.GetPrimaryFilePath(finalFolder, request.Kind, expectedId));
        }
        finally
        {
            TryDeleteDirectory(staging);
            TryDeleteDirectory(backup);
        }
    }

    /// <summary>
    /// With requireMetaJson, the zip needs a root meta.json whose normalized id equals expectedId.
    /// The primary is looked up as exactly &lt;id&gt;&lt;ext&gt; at the root, then as any root
    /// entry with that extension. If neither exists, Routes fail outright, while other kinds pass
    /// as long as any entry anywhere ends with the extension. Example: a vehicle zip holding only
    /// "models/x.vel" passes here and becomes "bus_a.vel" in EnsurePrimaryAtRootIfNeeded.
    /// </summary>
    private static void ValidateZipContract(string zipPath, ContentKind kind, string expectedId, bool requireMetaJson)
    {
        using var zipForRead = ZipFile.OpenRead(zipPath);

        if (requireMetaJson)
        {
            var metaEntry = zipForRead.Entries.FirstOrDefault(e =>
                string.Equals(e.FullName, "meta.json", StringComparison.OrdinalIgnoreCase));
            if (metaEntry is null)
                throw new InvalidOperationException("Package sem meta.json.");

            using var rd = new StreamReader(metaEntry.Open());
            var parsed = JsonConvert.DeserializeObject<PackageMetaContract>(rd.ReadToEnd());
            var metaId = PackageId.Normalize(kind, parsed?.Id);
            if (string.IsNullOrWhiteSpace(metaId))
                throw new InvalidOperationException("meta.json sem id.");
            if (!string.Equals(metaId, expectedId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"meta.json com id '{metaId}', esperado '{expectedId}'.");
        }

        var primaryEntryName = expectedId + PackagePaths.GetPrimaryExtension(kind);
        var primaryEntry = zipForRead.Entries.FirstOrDefault(e =>
            string.Equals(e.FullName, primaryEntryName, StringComparison.OrdinalIgnoreCase));
        if (primaryEntry is null)
        {
            var ext = PackagePaths.GetPrimaryExtension(kind);
            primaryEntry = zipForRead.Entries.FirstOrDefault(e =>
                !e.FullName.Contains('/', StringComparison.Ordinal) &&
                !e.FullName.Contains('\\', StringComparison.Ordinal) &&
                e.FullName.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
        }
        if (primaryEntry is null)
        {
            if (kind == ContentKind.Routes)
                throw new InvalidOperationException($"Zip sem arquivo principal {expectedId}.rou.");

            if (!zipForRead.Entries.Any(x => x.FullName.EndsWith(
                    PackagePaths.GetPrimaryExtension(kind),
                    StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Zip sem arquivo principal {PackagePaths.GetPrimaryExtension(kind)}.");
        }
    }

    /// <summary>
    /// Moves the first nested primary-extension file to &lt;id&gt;&lt;ext&gt; at the root only for
    /// non-route kinds with requirePrimaryAtRoot set, and only when the root holds no file with
    /// that extension. Example: a root "other.vel" blocks the move, so ValidateInstalledFolder then
    /// fails for the missing "bus_a.vel".
    /// </summary>
    private static void EnsurePrimaryAtRootIfNeeded(string folderPath, ContentKind kind, string expectedId, bool requirePrimaryAtRoot)
    {
        var expectedPrimary = PackagePaths.GetPrimaryFilePath(folderPath, kind, expectedId);
        if (File.Exists(expectedPrimary))
            return;

        var fallback = Directory.EnumerateFiles(folderPath, "*" + PackagePaths.GetPrimaryExtension(kind), SearchOption.AllDirectories).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(fallback) || !File.Exists(fallback))
            return;

        // Routes can have additional auxiliary route files; do not force promotion
        // of a nested route into the root contract location.
        if (kind == ContentKind.Routes)
            return;

        if (!requirePrimaryAtRoot)
            return;

        // Do not hoist nested files when a primary-extension file already sits at the root.
        if (Directory.EnumerateFiles(folderPath, "*" + PackagePaths.GetPrimaryExtension(kind), SearchOption.TopDirectoryOnly).Any())
            return;

        File.Move(fallback, expectedPrimary);
    }

    /// <summary>
    /// PackageMetaIO returns null for a missing or unparsable meta.json, so both cases are reported
    /// as invalid meta here.
    /// </summary>
    private static void ValidateInstalledFolder(string folderPath, ContentKind kind, string expectedId, bool requireMetaJson)
    {
        if (!Directory.Exists(folderPath))
            throw new InvalidOperationException("Pasta instalada não existe.");

        var primaryPath = PackagePaths.GetPrimaryFilePath(folderPath, kind, expectedId);
        if (!File.Exists(primaryPath))
            throw new InvalidOperationException($"Arquivo principal ausente: {Path.GetFileName(primaryPath)}.");

        if (!requireMetaJson)
            return;

        var meta = PackageMetaIO.TryRead(folderPath);
        if (meta is null || string.IsNullOrWhiteSpace(meta.Id))
            throw new InvalidOperationException("meta.json inválido na pasta instalada.");

        var metaId = PackageId.Normalize(kind, meta.Id);
        if (!string.Equals(metaId, expectedId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"meta.json instalado com id '{metaId}', esperado '{expectedId}'.");
    }

    private static string ComputeFileSha256(string filePath)
    {
        using var fs = File.OpenRead(filePath);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(fs);
        // Yields 64 lowercase hex characters, the form compared against ExpectedZipSha256.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Falls back to InvalidOperationException when there is no factory or it returns null.
    /// </summary>
    private static Exception CreateError(PackageInstallRequest request, string message)
        => request.ErrorFactory?.Invoke(message) ?? new InvalidOperationException(message);

    /// <summary>
    /// Swallows every exception, so cleanup never replaces the install's own result or error.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch { }
    }
}
