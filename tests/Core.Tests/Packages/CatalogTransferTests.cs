/*
 * Covers catalogue listing and meta parsing through ContentApiClient and the reader classes, then
 * file transfer through ApiTransferClient: upload progress, replay of keyed uploads, hash
 * conflicts, the scope of an upload key, and resumable downloads. The shared server serves back
 * packages written into its data folder, and local files go into a temporary folder made per test
 * instance.
 */
using System.Text;
using Core.Tests.Net;
using Newtonsoft.Json.Linq;
using VelviNex.Shared.Net;
using VelviNex.Shared.Net.Transfer;
using VelviNex.Shared.Packages;
using Xunit;

namespace Core.Tests.Packages;

public class CatalogTransferTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _f;
    private readonly string _dir = Directory.CreateTempSubdirectory("transfer").FullName;

    public CatalogTransferTests(ServerFixture fixture) => _f = fixture;

    [Fact]
    public async Task The_catalogue_lists_typed_metas_and_a_failed_call_gives_null()
    {
        // The zip goes straight into the server's vehicles folder, with a meta.json naming its id
        // and version hash.
        var zip = PackageZip.Write(Path.Combine(_f.DataDir, "vehicles", "Bus_One.zip"), ("meta.json", "{\"id\":\"Bus_One\",\"versao_hash\":\"h1\"}"), ("Bus_One.vel", "v"));
        var (api, _) = await _f.SignedInAsync();
        using var __ = api;
        var content = new ContentApiClient(api);

        var meta = (await content.ListTypedMetasAsync("vehicles", "bad"))!.Single(m => m.Id == "Bus_One");
        // The filename comes from the zip, the hash from meta.json, and the size equals the zip's
        // length on disk.
        Assert.Equal(("Bus_One.zip", "h1", new FileInfo(zip).Length), (meta.Filename, meta.VersaoHash, meta.Size!.Value));
        // 64 characters is the hex length of a SHA-256 digest.
        Assert.Equal(64, meta.Sha256Zip!.Length);
        // The reported update time is the zip's last write time, within a millisecond.
        Assert.Equal(File.GetLastWriteTimeUtc(zip), ContentMetaReader.TryParseUpdatedAt(meta)!.Value.UtcDateTime, TimeSpan.FromMilliseconds(1));
        Assert.IsType<JArray>((await content.ListMetasRawAsync("vehicles"))["items"]);

        // An unknown content kind yields null rather than an empty list.
        Assert.Null(await content.ListTypedMetasAsync("boats", "bad"));
        using var anonymous = _f.Client();
        // An anonymous client also gets null, so listing needs a signed-in session.
        Assert.Null(await new ContentApiClient(anonymous).ListTypedMetasAsync("vehicles", "bad"));
    }

    [Fact]
    public void Meta_readers_apply_success_alias_size_and_date_rules()
    {
        // Item a uses camelCase keys and a file name with directory parts; b uses name and a size
        // that is not a number; c has no file name; and 7 is not an object.
        var items = JArray.Parse("""
            [ { "id": "a", "fileName": "../x/a.zip", "versaoHash": "h", "updated_at": "2026-01-02T03:04:05Z", "sha256Zip": "s", "size": "12" },
              { "id": "b", "name": "b.zip", "size": "big" },
              { "id": "c" }, 7 ]
            """);
        // A success value given as the string "True" is accepted.
        var strict = ContentMetaApiReader.FromDictionary(new() { ["success"] = "True", ["items"] = items }, "bad");
        var a = strict.Items.Single();
        // Only a survives strict reading: its path is cut to a.zip, and the size string "12"
        // becomes 12.
        Assert.Equal(("a.zip", "h", "s", 12L), (a.Filename, a.VersaoHash, a.Sha256Zip, a.Size!.Value));
        Assert.Equal(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), ContentMetaReader.TryParseUpdatedAt(a));

        var legacy = ContentMetaApiReader.FromDictionary(new() { ["success"] = true, ["items"] = items }, "bad", allowLegacyAliases: true);
        // With older aliases allowed, b is read through its name key, while c and 7 still drop
        // out.
        Assert.Equal(new[] { "a.zip", "b.zip" }, legacy.Items.Select(m => m.Filename));
        // An unparseable size gives null, not an error.
        Assert.Null(legacy.Items[1].Size);

        // A success of true with no items still counts as a success.
        Assert.Equal((true, 0), (ContentMetaApiReader.FromDictionary(new() { ["success"] = true }, "bad").Success, 0));
        // Without a success entry, the result is a failure.
        Assert.Equal((false, "bad"), (ContentMetaApiReader.FromDictionary(new() { ["items"] = items }, "bad").Success, "bad"));
        var failed = ContentMetaApiReader.FromDictionary(new() { ["success"] = false, ["message"] = "no" }, "bad");
        // An explicit failure keeps the server's message and has no items.
        Assert.Equal((false, "no", 0), (failed.Success, failed.Message, failed.Items.Count));
        Assert.Null(ContentMetaReader.TryParseIsoUtc("not a date"));
        // A date without a zone is read as UTC.
        Assert.Equal(TimeSpan.Zero, ContentMetaReader.TryParseIsoUtc("2026-01-02 03:04:05")!.Value.Offset);
    }

    [Fact]
    public async Task Upload_reports_progress_repeats_keyed_answers_and_tags_conflicts()
    {
        var (api, _) = await _f.SignedInAsync();
        using var __ = api;
        var transfer = new ApiTransferClient(api, () => new ApiClientStrings());
        // A route package with a 200,000-character payload and a unique name, so no earlier upload
        // matches it.
        var zip = PackageZip.Route(Path.Combine(_dir, "up.zip"), "upload_" + Guid.NewGuid().ToString("N"), new string('x', 200_000));
        var progress = new List<(long Done, long Total)>();

        var first = await transfer.UploadFileAsync("/upload/routes", zip, "up.zip", "application/zip", "key-1", onProgress: (d, t) => progress.Add((d, t)));
        Assert.Equal((true, 201), ((bool)first["success"], first["status"]));
        // The last progress report shows the whole file sent, with done equal to total.
        Assert.Equal((new FileInfo(zip).Length, new FileInfo(zip).Length), progress[^1]);

        var again = await transfer.UploadFileAsync("/upload/routes", zip, "up.zip", "application/zip", "key-1");
        // Repeating key-1 returns the stored answer again, status and hash included.
        Assert.Equal((201, first["sha256_zip"]), (again["status"], again["sha256_zip"]));

        var conflict = await transfer.UploadFileAsync("/upload/routes", zip, "up.zip", "application/zip");
        // The same file sent without a key is reported as 409 with reason hash_conflict.
        Assert.Equal((false, 409, "hash_conflict"), ((bool)conflict["success"], conflict["status"], conflict["reason"]));

        var missing = await transfer.UploadFileAsync("/upload/routes", Path.Combine(_dir, "none.zip"), "none.zip", "application/zip");
        // A missing local file gives a failure result instead of an exception.
        Assert.Equal((false, "invalid_response"), ((bool)missing["success"], missing["message"]));
    }

    [Fact]
    public async Task An_upload_key_goes_with_that_upload_only()
    {
        // A server of the test's own answers each request with the key it carried.
        using var listener = ServerFixture.Listener(out var url);
        // Loops until the listener is disposed at the end of the test; each reply echoes the
        // X-Idempotency-Key header, or "none" when the header is absent.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(new JObject { ["key"] = ctx.Request.Headers["X-Idempotency-Key"] ?? "none" }.ToString()));
                ctx.Response.Close();
            }
        });
        using var api = _f.Client(baseUrl: url);
        var transfer = new ApiTransferClient(api, () => new ApiClientStrings());
        var zip = PackageZip.Route(Path.Combine(_dir, "keyed.zip"), "keyed", "x");

        Assert.Equal("key-1", (await transfer.UploadFileAsync("/upload/routes", zip, "keyed.zip", "application/zip", "key-1"))["key"]);
        var later = await api.GetBytesAsync("/download/routes/keyed.zip");
        // A later request on the same client carries no key, so the key belongs to that one upload
        // alone.
        Assert.Equal("none", (string?)JObject.Parse(Encoding.UTF8.GetString(later.data!))["key"]);
    }

    [Fact]
    public async Task Download_reports_progress_resumes_a_part_file_and_stops_on_404()
    {
        // Seed 1 makes the bytes the same on every run.
        var source = new byte[300_000];
        new Random(1).NextBytes(source);
        Directory.CreateDirectory(Path.Combine(_f.DataDir, "routes"));
        File.WriteAllBytes(Path.Combine(_f.DataDir, "routes", "big.zip"), source);
        using var api = _f.Client();
        var transfer = new ApiTransferClient(api, () => new ApiClientStrings());
        var progress = new List<(long Done, long Total)>();

        var dest = Path.Combine(_dir, "dl", "big.zip");
        // The dl folder does not exist yet, and the download creates it.
        Assert.True((await transfer.DownloadToFileAsync("/download/routes/big.zip", dest, onProgress: (d, t) => progress.Add((d, t)))).Success);
        Assert.Equal(source, File.ReadAllBytes(dest));
        // The last progress report equals the full size.
        Assert.Equal((300_000L, 300_000L), progress[^1]);

        // A .part prefix the server never sent shows that only the rest was requested.
        var resumed = Path.Combine(_dir, "dl", "resumed.zip");
        // Written under the final name plus .part, where the client looks for a partial download.
        File.WriteAllBytes(resumed + ".part", new byte[1000]);
        Assert.True((await transfer.DownloadToFileAsync("/download/routes/big.zip", resumed)).Success);
        var bytes = File.ReadAllBytes(resumed);
        Assert.Equal(new byte[1000], bytes[..1000]);
        // The zeros are kept and the rest matches the source from offset 1000, so the client asked
        // for the remaining bytes only and appended them.
        Assert.Equal(source[1000..], bytes[1000..]);

        var missing = Path.Combine(_dir, "dl", "missing.zip");
        var started = DateTime.UtcNow;
        Assert.Equal(new ApiDownloadResult(false, "invalid_response: 404"), await transfer.DownloadToFileAsync("/download/routes/missing.zip", missing));
        // Finishing well under 1.4 s shows that the 404 is not retried with delays.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromMilliseconds(1400));
        // No .part file is left behind, either from the resumed download or from the failed one.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "dl"), "*.part"));
    }
}
