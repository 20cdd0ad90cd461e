/*
 * Drives the sync of packages from the server to local folders. GetPendingRemoteUpdates and
 * FindRemoteMetaById delegate to the planner and the lookup. DownloadAndInstallAsync resolves the
 * id, asks PackageSyncDecider again whether an update is needed, downloads a temp zip through the
 * caller's delegate, installs it with PackageInstaller and records the remote hash and time in
 * meta.json. DownloadAndInstallManyAsync runs that for one candidate after another, reports start
 * and byte progress for each item and gathers failures into a PackageSyncBatchResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace VelviNex.Shared.Packages;

/// <summary>
/// Pairs a normalized remote id with the server meta it came from; the constructor checks neither
/// for null.
/// </summary>
public sealed class PackageSyncCandidate
{
    public string Id { get; }
    public ContentMeta Meta { get; }

    public PackageSyncCandidate(string id, ContentMeta meta)
    {
        Id = id;
        Meta = meta;
    }
}

/// <summary>
/// Index is 1-based; Downloaded and TotalBytes stay 0 in start events and come from the download
/// delegate in progress events.
/// </summary>
public sealed class PackageSyncItemProgress
{
    public PackageSyncItemProgress(
        ContentKind kind,
        int index,
        int total,
        string id,
        string fileName,
        long downloaded = 0,
        long totalBytes = 0)
    {
        Kind = kind;
        Index = index;
        Total = total;
        Id = id ?? "";
        FileName = fileName ?? "";
        Downloaded = downloaded;
        TotalBytes = totalBytes;
    }

    public ContentKind Kind { get; }
    public int Index { get; }
    public int Total { get; }
    public string Id { get; }
    public string FileName { get; }
    public long Downloaded { get; }
    public long TotalBytes { get; }
}

public sealed class PackageSyncItemError
{
    public PackageSyncItemError(string id, string message, ContentMeta? meta)
    {
        Id = id ?? "";
        Message = message ?? "";
        Meta = meta;
    }

    public string Id { get; }
    public string Message { get; }
    public ContentMeta? Meta { get; }
}

public sealed class PackageSyncBatchResult
{
    public int TotalItems { get; internal set; }
    public int CompletedItems { get; internal set; }
    /// <summary>
    /// True when no item failed; skipped items count neither as errors nor as completed.
    /// </summary>
    public bool Success => Errors.Count == 0;
    public List<PackageSyncItemError> Errors { get; } = new();
}

public static class PackageSyncCoordinator
{
    public static List<PackageSyncCandidate> GetPendingRemoteUpdates(
        string baseDir,
        ContentKind kind,
        IEnumerable<ContentMeta?> serverMetas)
        => PackageSyncPlanner.BuildPendingRemoteUpdates(baseDir, kind, serverMetas);

    public static ContentMeta? FindRemoteMetaById(
        ContentKind kind,
        IEnumerable<ContentMeta?> serverMetas,
        string id)
        => PackageSyncLookup.FindByRemoteId(kind, serverMetas, id);

    /// <summary>
    /// Rejected input and install failures come back as (false, message, ""), while a skip returns
    /// (true, "SKIP_UPDATED_LOCALLY", id), so callers must check Error even on success. An
    /// exception thrown by the download delegate itself is not caught here.
    /// </summary>
    public static async Task<(bool Success, string Error, string InstalledId)> DownloadAndInstallAsync(
        ContentMeta meta,
        string baseDir,
        ContentKind kind,
        Func<ContentMeta, string, Action<long, long>?, Task<(bool Success, string Error)>> downloadToTempZipAsync,
        Action<long, long>? onProgress = null,
        Func<string, string, string, string>? installErrorMapper = null)
    {
        if (meta is null) return (false, "Meta inválida.", "");
        if (downloadToTempZipAsync is null) return (false, "Download handler inválido.", "");

        var zipName = meta.Filename ?? "";
        var expectedId = PackageId.ResolveRemoteId(kind, meta);
        if (string.IsNullOrWhiteSpace(zipName) || string.IsNullOrWhiteSpace(expectedId))
            return (false, "Pacote inválido.", "");

        Directory.CreateDirectory(baseDir);

        var remoteHash = meta.VersaoHash;
        var remoteUpdatedAt = ContentMetaReader.TryParseUpdatedAt(meta);
        var localDir = PackagePaths.GetPackageFolder(baseDir, kind, expectedId);
        // The decision is made again here against the folder as it is now, not as it was when the
        // pending list was built.
        if (!PackageSyncDecider.ShouldApplyRemoteUpdateForFolder(localDir, kind, expectedId, remoteHash, remoteUpdatedAt))
            return (true, "SKIP_UPDATED_LOCALLY", expectedId);

        // The temp file name carries the kind's API type string and a GUID, so separate downloads
        // never share a file.
        var tempZip = Path.Combine(
            Path.GetTempPath(),
            $"velvinex_pkg_{ContentKindMap.ToApiType(kind)}_{Guid.NewGuid():N}.zip");

        try
        {
            var dl = await downloadToTempZipAsync(meta, tempZip, onProgress).ConfigureAwait(false);
            if (!dl.Success)
                return (false, dl.Error ?? "", "");

            try
            {
                // The mapper receives the message, the zip name and the expected id, and applies
                // only to the installer's checks that run before extraction.
                PackageInstaller.InstallFromZip(new PackageInstallRequest
                {
                    ZipPath = tempZip,
                    BaseDir = baseDir,
                    Kind = kind,
                    ExpectedId = expectedId,
                    ExpectedZipSha256 = meta.Sha256Zip,
                    RequireMetaJson = true,
                    RequirePrimaryAtRoot = true,
                    ErrorFactory = installErrorMapper == null ? null : msg => new Exception(installErrorMapper(msg, zipName, expectedId))
                });

                try
                {
                    // Written after the install so the next decision finds the server's hash and
                    // timestamp as local values and skips the package; a failed write is ignored
                    // and the install still counts as a success.
                    PackageMetaIO.Write(localDir, new LocalPackMeta
                    {
                        Id = expectedId,
                        VersaoHash = remoteHash,
                        UltimaAtualizacao = meta.UltimaAtualizacao
                    });
                }
                catch { }

                return (true, "", expectedId);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, "");
            }
        }
        finally
        {
            // Deletes the temp zip whether the download or the install succeeded or failed.
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
        }
    }

    /// <summary>
    /// Awaits each install before starting the next, and a failed item never stops the loop.
    /// </summary>
    public static async Task<PackageSyncBatchResult> DownloadAndInstallManyAsync(
        string baseDir,
        ContentKind kind,
        IReadOnlyList<PackageSyncCandidate>? pending,
        Func<ContentMeta, string, Action<long, long>?, Task<(bool Success, string Error)>> downloadToTempZipAsync,
        Action<PackageSyncItemProgress>? onItemStart = null,
        Action<PackageSyncItemProgress>? onItemProgress = null,
        Func<string, string, string, string>? installErrorMapper = null)
    {
        // TotalItems starts at the pending count and goes down by one for each skip. Example:
        // three candidates, one skipped, one failed and one installed end with TotalItems 2,
        // CompletedItems 1, one error and Success false.
        var result = new PackageSyncBatchResult
        {
            TotalItems = pending?.Count ?? 0
        };

        if (pending is null || pending.Count == 0) return result;
        Directory.CreateDirectory(baseDir);

        for (var i = 0; i < pending.Count; i++)
        {
            var candidate = pending[i];
            var index = i + 1;
            var id = candidate?.Id ?? "";
            var meta = candidate?.Meta;
            var fileName = meta?.Filename ?? "";

            // A null candidate or meta is recorded with an empty ContentMeta and gets no start
            // event.
            if (meta is null)
            {
                result.Errors.Add(new PackageSyncItemError(id, "Meta inválida.", new ContentMeta()));
                continue;
            }

            onItemStart?.Invoke(new PackageSyncItemProgress(
                kind: kind,
                index: index,
                total: pending.Count,
                id: id,
                fileName: fileName));

            // Progress reports the candidate's id, while the install resolves its own id from
            // meta.
            var install = await DownloadAndInstallAsync(
                meta: meta,
                baseDir: baseDir,
                kind: kind,
                downloadToTempZipAsync: downloadToTempZipAsync,
                onProgress: (done, total) =>
                    onItemProgress?.Invoke(new PackageSyncItemProgress(
                        kind: kind,
                        index: index,
                        total: pending.Count,
                        id: id,
                        fileName: fileName,
                        downloaded: done,
                        totalBytes: total)),
                installErrorMapper: installErrorMapper).ConfigureAwait(false);

            if (!install.Success)
            {
                result.Errors.Add(new PackageSyncItemError(id, install.Error, meta));
                continue;
            }

            if (string.Equals(install.Error, "SKIP_UPDATED_LOCALLY", StringComparison.Ordinal))
                result.TotalItems--;
            else
                result.CompletedItems++;
        }

        return result;
    }
}
