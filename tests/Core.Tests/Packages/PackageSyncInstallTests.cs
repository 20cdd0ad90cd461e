/*
 * Tests installing packages from zip archives, finding which remote catalogue entries need an
 * update, the batch download-and-install path against the shared test server, and the helpers for
 * the installed catalogue, folder hashes and ids. Every call gets Base, a folder inside this
 * instance's own temporary directory, as its install root. The archives are built on disk with
 * PackageZip. The sync test puts zips in the server's routes data folder, reads their metadata
 * back through a signed-in API client and passes that metadata to the coordinator.
 */
using Core.Tests.Net;
using VelviNex.Shared.Net;
using VelviNex.Shared.Net.Transfer;
using VelviNex.Shared.Packages;
using Xunit;

namespace Core.Tests.Packages;

public class PackageSyncInstallTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _f;
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own empty directory.
    /// Base is not created here; the first install creates it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("packages").FullName;
    private string Base => Path.Combine(_dir, "base");

    public PackageSyncInstallTests(ServerFixture fixture) => _f = fixture;

    private PackageInstallResult Install(string zip, ContentKind kind, string id, string? sha = null) =>
        PackageInstaller.InstallFromZip(new PackageInstallRequest { ZipPath = zip, BaseDir = Base, Kind = kind, ExpectedId = id, ExpectedZipSha256 = sha });

    /// <summary>
    /// The meta id is the folder's own name, which is the normalized id when the folder comes from
    /// GetPackageFolder.
    /// </summary>
    private static void WriteMeta(string folder, string? hash, string? date) =>
        PackageMetaIO.Write(folder, new LocalPackMeta { Id = Path.GetFileName(folder), VersaoHash = hash, UltimaAtualizacao = date });

    [Fact]
    public async Task Pending_updates_are_downloaded_and_installed_and_bad_ones_recorded()
    {
        var serverRoutes = Path.Combine(_f.DataDir, "routes");
        // Eight hex characters of a new GUID are appended to every id. The server data folder is
        // shared, so the listing below is filtered by this suffix to leave out entries from other
        // tests.
        var tag = Guid.NewGuid().ToString("N")[..8];
        PackageZip.Route(Path.Combine(serverRoutes, $"a{tag}.zip"), $"a{tag}", "A");
        PackageZip.Route(Path.Combine(serverRoutes, $"b{tag}.zip"), $"b{tag}", "B");
        // Package c has a meta.json but no primary .rou file, so its install must fail later in
        // the batch.
        PackageZip.Write(Path.Combine(serverRoutes, $"c{tag}.zip"), ("meta.json", $"{{\"id\":\"c{tag}\"}}"));
        var (api, _) = await _f.SignedInAsync();
        using var __ = api;
        var metas = (await new ContentApiClient(api).ListTypedMetasAsync("routes", "bad"))!.Where(m => m.Id.EndsWith(tag)).ToList();

        // b is installed already with the catalogue's hash, so it is not pending.
        var b = metas.Single(m => m.Id == "b" + tag);
        // Package b is installed locally, and its meta gets exactly the catalogue's hash and
        // timestamp, so it matches the remote entry.
        var bFolder = PackagePaths.GetPackageFolder(Base, ContentKind.Routes, b.Id);
        PackageZip.Route(Path.Combine(_dir, "b.zip"), b.Id, "B");
        Install(Path.Combine(_dir, "b.zip"), ContentKind.Routes, b.Id);
        WriteMeta(bFolder, b.VersaoHash, b.UltimaAtualizacao);
        var pending = PackageSyncCoordinator.GetPendingRemoteUpdates(Base, ContentKind.Routes, metas);
        // Order() sorts the ids, so the assertion does not depend on the order the coordinator
        // returns them in.
        Assert.Equal(new[] { "a" + tag, "c" + tag }, pending.Select(p => p.Id).Order());
        // Looking up with an upper-case "B" still returns the same meta object for b, so id
        // matching ignores case.
        Assert.Same(b, PackageSyncCoordinator.FindRemoteMetaById(ContentKind.Routes, metas, "B" + tag));

        var transfer = new ApiTransferClient(api, () => new ApiClientStrings());
        var started = new List<string>();
        // All three entries are passed, including the up-to-date b. The result still counts two
        // items, while onItemStart fires three times, so those two tallies are not the same count.
        var all = metas.Select(m => new PackageSyncCandidate(m.Id, m)).ToList();
        var result = await PackageSyncCoordinator.DownloadAndInstallManyAsync(Base, ContentKind.Routes, all,
            async (meta, zip, progress) =>
            {
                // The coordinator supplies the remote meta, a target zip path and a progress
                // callback. The delegate downloads the file named in the meta and reports back
                // only a success flag and a message.
                var r = await transfer.DownloadToFileAsync("/download/routes/" + meta.Filename, zip, onProgress: progress);
                return (r.Success, r.Message);
            },
            onItemStart: p => started.Add(p.Id));

        Assert.Equal((2, 1), (result.TotalItems, result.CompletedItems));
        Assert.Equal("c" + tag, result.Errors.Single().Id);
        Assert.Contains("Zip sem arquivo principal", result.Errors.Single().Message);
        Assert.Equal(3, started.Count);
        var a = metas.Single(m => m.Id == "a" + tag);
        var aFolder = PackagePaths.GetPackageFolder(Base, ContentKind.Routes, a.Id);
        // The primary file is named after the id and sits at the root of the package folder.
        Assert.Equal("A", File.ReadAllText(Path.Combine(aFolder, a.Id + ".rou")));
        // After installing, the local meta holds the remote hash and timestamp, which is what
        // stops a from being pending again.
        Assert.Equal((a.VersaoHash, a.UltimaAtualizacao), (PackageMetaIO.TryReadHash(aFolder), PackageMetaIO.TryRead(aFolder)!.UltimaAtualizacao));
        // Once both a and b carry the catalogue's values, neither is pending.
        Assert.Empty(PackageSyncCoordinator.GetPendingRemoteUpdates(Base, ContentKind.Routes, new[] { a, b }));
    }

    [Fact]
    public void Timestamps_decide_when_hashes_differ()
    {
        var folder = PackagePaths.GetPackageFolder(Base, ContentKind.Vehicles, "bus");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "bus.vel"), "v");
        // The local package has hash "old" and a timestamp, and the remote entries below have hash
        // "new", so only the timestamps can decide.
        WriteMeta(folder, "old", "2026-06-01T00:00:00.000Z");
        // The remote id "Bus" differs in case from the local folder "bus" and still matches it.
        ContentMeta Remote(string date) => new() { Id = "Bus", Filename = "bus.zip", VersaoHash = "new", UltimaAtualizacao = date };

        // A remote timestamp later than the local one makes the entry pending.
        Assert.Single(PackageSyncCoordinator.GetPendingRemoteUpdates(Base, ContentKind.Vehicles, new[] { Remote("2026-07-01T00:00:00Z") }));
        // A remote timestamp earlier than the local one is not pending even though the hashes
        // differ. A null entry and an entry with only an id also yield nothing.
        Assert.Empty(PackageSyncCoordinator.GetPendingRemoteUpdates(Base, ContentKind.Vehicles, new[] { Remote("2026-05-01T00:00:00Z"), null, new ContentMeta { Id = "x" } }));
        // An entry with only a filename is pending, because no installed package matches it.
        Assert.Single(PackageSyncCoordinator.GetPendingRemoteUpdates(Base, ContentKind.Vehicles, new[] { new ContentMeta { Filename = "Nova Linha.zip" } }));
    }

    [Fact]
    public void InstallFromZip_enforces_the_archive_contract_and_keeps_the_old_folder_on_failure()
    {
        var good = PackageZip.Route(Path.Combine(_dir, "v1.zip"), "l1", "v1");
        // Convert.ToHexString produces upper-case hex, and the install accepts it. The expected id
        // "L1" still installs into folder l1.
        var installed = Install(good, ContentKind.Routes, "L1", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(good))));
        // The primary path is Base, then the kind folder "routes", then the lower-cased id as both
        // the folder name and the .rou file name.
        Assert.Equal(Path.Combine(Base, "routes", "l1", "l1.rou"), installed.PrimaryFilePath);

        // Each refusal must throw InvalidOperationException with the given text, and each is
        // attempted over the already installed v1.
        void Refused(string zip, string messagePart, string? sha = null) =>
            Assert.Contains(messagePart, Assert.Throws<InvalidOperationException>(() => Install(zip, ContentKind.Routes, "l1", sha)).Message);

        Refused(PackageZip.Write(Path.Combine(_dir, "nometa.zip"), ("l1.rou", "x")), "sem meta.json");
        Refused(PackageZip.Route(Path.Combine(_dir, "other.zip"), "l2"), "esperado 'l1'");
        // For routes, a primary file inside a subfolder does not count; it must be at the archive
        // root.
        Refused(PackageZip.Write(Path.Combine(_dir, "nested.zip"), ("meta.json", "{\"id\":\"l1\"}"), ("sub/l1.rou", "x")), "Zip sem arquivo principal l1.rou");
        Refused(PackageZip.Write(Path.Combine(_dir, "escape.zip"), ("meta.json", "{\"id\":\"l1\"}"), ("l1.rou", "x"), ("../evil.txt", "x")), "Unsafe zip entry");
        // The supplied hash does not match this archive, so it is refused even though its contents
        // are valid.
        Refused(PackageZip.Route(Path.Combine(_dir, "v2.zip"), "l1", "v2"), "SHA256", sha: new string('0', 64));
        Assert.False(File.Exists(Path.Combine(Base, "evil.txt")));
        // After five refused installs, the earlier v1 content is still in place.
        Assert.Equal("v1", File.ReadAllText(installed.PrimaryFilePath));

        // Without an expected hash the same v2 archive installs and replaces the content at the
        // same primary path.
        Install(Path.Combine(_dir, "v2.zip"), ContentKind.Routes, "l1");
        Assert.Equal("v2", File.ReadAllText(installed.PrimaryFilePath));

        // For vehicles the primary .vel file is found inside a models subfolder, unlike the
        // root-only rule for routes, and the png beside it is not taken as primary.
        var vehicle = PackageZip.Write(Path.Combine(_dir, "bus.zip"), ("meta.json", "{\"id\":\"bus\"}"), ("models/bus.vel", "x"), ("models/bus.png", "p"));
        Assert.Equal("x", File.ReadAllText(Install(vehicle, ContentKind.Vehicles, "BUS").PrimaryFilePath));
        // No directory whose name starts with a dot is left under Base after all these installs
        // and refusals.
        Assert.Empty(Directory.GetDirectories(Base, ".*"));
    }

    [Fact]
    public void Installed_catalog_local_meta_ids_and_kinds()
    {
        // zeta is installed before alfa, and the listing below still returns them sorted by id.
        foreach (var id in new[] { "zeta", "alfa" })
            Install(PackageZip.Route(Path.Combine(_dir, id + ".zip"), id), ContentKind.Routes, id);
        // A folder with no primary file is left out of the listing, and its primary path resolves
        // to null.
        Directory.CreateDirectory(Path.Combine(Base, "routes", "empty"));

        Assert.Equal(new[] { "alfa", "zeta" }, InstalledContentCatalog.ListInstalled(Base, ContentKind.Routes).Select(e => e.Id));
        Assert.Equal(Path.Combine(Base, "routes", "zeta", "zeta.rou"), InstalledContentCatalog.GetPrimaryPathForId(Base, ContentKind.Routes, "ZETA"));
        Assert.Null(InstalledContentCatalog.GetPrimaryPathForId(Base, ContentKind.Routes, "empty"));
        Assert.Empty(InstalledContentCatalog.ListInstalled(Base, ContentKind.Vehicles));

        var folder = Path.Combine(Base, "routes", "alfa");
        var hash = PackageHashing.ComputeFolderHash(folder);
        var written = PackageLocalMetaWriter.WriteComputed(folder, ContentKind.Routes, new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero));
        // WriteComputed returns the hash of the folder as it was before the meta was written.
        Assert.Equal(hash, written);
        // The folder hash is unchanged after the meta file is written, so the meta does not feed
        // into the hash.
        Assert.Equal(hash, PackageHashing.ComputeFolderHash(folder));
        // The stored timestamp is UTC ISO 8601 with milliseconds and a trailing Z.
        Assert.Equal(("alfa", hash, "2026-03-04T05:06:07.000Z"), (PackageMetaIO.TryRead(folder)!.Id, PackageMetaIO.TryReadHash(folder), PackageMetaIO.TryRead(folder)!.UltimaAtualizacao));
        File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
        Assert.NotEqual(hash, PackageHashing.ComputeFolderHash(folder));
        // A folder that does not exist gives an empty hash instead of throwing.
        Assert.Equal("", PackageHashing.ComputeFolderHash(Path.Combine(_dir, "none")));

        // Normalizing " Linha/12//A_ " trims the spaces, lower-cases the text, turns "/" and "//"
        // into single underscores and drops the trailing underscore, giving "linha_12_a".
        Assert.Equal("linha_12_a", PackageId.Normalize(ContentKind.Routes, " Linha/12//A_ "));
        Assert.Equal("", PackageId.ResolveRemoteId(ContentKind.Routes, null));
        // The API type names are lower case, and parsing them ignores case; an unknown name throws
        // ArgumentException.
        Assert.Equal(("routes", ContentKind.Vehicles), (ContentKindMap.ToApiType(ContentKind.Routes), ContentKindMap.FromApiType("VEHICLES")));
        Assert.Throws<ArgumentException>(() => ContentKindMap.FromApiType("boats"));
    }
}
