// VelviNexShared example, run against the API server stand-in:
//   dotnet run --project examples/SharedExample -- [baseUrl] [email] [password]
// Signs in, saves a route, packs and uploads it, lists the route catalogue, installs what is
// pending into a fresh folder and loads the installed route back.
using System.IO.Compression;
using VelviNex.Shared.Content;
using VelviNex.Shared.Models.Routes;
using VelviNex.Shared.Net;
using VelviNex.Shared.Net.Transfer;
using VelviNex.Shared.Packages;

var baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var email = args.Length > 1 ? args[1] : "demo@example.com";
var password = args.Length > 2 ? args[2] : "demo-password";

using var api = new ApiClientCore(new ApiClientOptions { BaseUrlFactory = () => baseUrl });
var session = await api.LoginAsync(email, password);
if (!(bool)session["success"])
    session = await api.RegisterAsync("Demo", email, password, "1990-01-01", acceptedTerms: true);
if (!(bool)session["success"])
{
    Console.WriteLine("Sign-in failed: " + session["message"]);
    return 1;
}
Console.WriteLine($"Signed in as {session["email"]} (user {session["user_id"]})");

// A route of our own, saved as an encrypted .rou in a package folder with its meta.json.
var work = Directory.CreateTempSubdirectory("shared-example").FullName;
var routeId = "linha_" + DateTime.UtcNow.ToString("HHmmss");
var packageDir = Path.Combine(work, routeId);
Directory.CreateDirectory(packageDir);
var rota = new Rota
{
    NomeRota = "Linha Demo " + routeId,
    Operador = "Viação Exemplo",
    TipoRota = TipoRota.LinhaUrbana,
    Elementos =
    {
        new Elemento { Tipo = TipoElemento.Garagem, Ordem = 1, Garagem = new DadosGaragem { LarguraM = 30, ComprimentoM = 40, ListaVagas = { new DadosVaga { Numero = 1, PosX = 10, PosY = 20 } }, ListaPortoes = { new DadosPortao { Nome = "Portão A", PosX = 15, PosY = 1 } } } },
        new Elemento { Tipo = TipoElemento.Rua, Ordem = 2, DistanciaM = 250 },
        new Elemento { Tipo = TipoElemento.Ponto, Ordem = 3, DistanciaM = 600, Ponto = new DadosPonto { Codigo = "P1" } },
        new Elemento { Tipo = TipoElemento.Curva, Ordem = 4, DistanciaM = 900, Curva = new DadosCurva { RaioM = 40, ComprimentoM = 30 } }
    }
};
var saved = RouteContentService.Save(Path.Combine(packageDir, routeId + ".rou"), rota);
Console.WriteLine($"Saved {routeId}.rou: {(saved.HasErrors ? "errors" : "valid")}");
var hash = PackageLocalMetaWriter.WriteComputed(packageDir, ContentKind.Routes);
var zipPath = Path.Combine(work, routeId + ".zip");
ZipFile.CreateFromDirectory(packageDir, zipPath);
Console.WriteLine($"Packed {Path.GetFileName(zipPath)} (content hash {hash[..12]}…)");

var transfer = new ApiTransferClient(api, () => new ApiClientStrings());
var upload = await transfer.UploadFileAsync("/upload/routes", zipPath, Path.GetFileName(zipPath), "application/zip", idempotencyKey: routeId,
    onProgress: (done, total) => { if (done == total) Console.WriteLine($"Uploaded {done} of {total} bytes"); });
Console.WriteLine($"Upload answer: status {upload["status"]}, success {upload["success"]}");

var metas = await new ContentApiClient(api).ListTypedMetasAsync("routes", "invalid_response");
if (metas is null)
{
    Console.WriteLine("Could not list the route catalogue.");
    return 1;
}
Console.WriteLine($"Route catalogue: {metas.Count} package(s)");
foreach (var meta in metas)
    Console.WriteLine($"  {meta.Id,-20} {meta.Size,8} bytes  {meta.UltimaAtualizacao}");

var installDir = Path.Combine(work, "installed");
var pending = PackageSyncCoordinator.GetPendingRemoteUpdates(installDir, ContentKind.Routes, metas);
Console.WriteLine($"Pending for a fresh folder: {pending.Count}");
var sync = await PackageSyncCoordinator.DownloadAndInstallManyAsync(installDir, ContentKind.Routes, pending,
    async (meta, tempZip, progress) =>
    {
        var result = await transfer.DownloadToFileAsync("/download/routes/" + Uri.EscapeDataString(meta.Filename), tempZip, onProgress: progress);
        return (result.Success, result.Message);
    },
    onItemStart: item => Console.WriteLine($"  installing {item.Index}/{item.Total}: {item.Id}"));
Console.WriteLine($"Installed {sync.CompletedItems} of {sync.TotalItems}, {sync.Errors.Count} error(s)");
foreach (var error in sync.Errors)
    Console.WriteLine($"  {error.Id}: {error.Message}");

var installedPath = InstalledContentCatalog.GetPrimaryPathForId(installDir, ContentKind.Routes, routeId);
if (installedPath is null)
{
    Console.WriteLine("The uploaded route was not installed.");
    return 1;
}
var header = RouteContentService.LoadHeader(installedPath)!;
var loaded = RouteContentService.Load(installedPath);
Console.WriteLine($"Installed route {installedPath}");
Console.WriteLine($"  {header.NomeRota} | {header.Operador} | {header.TipoRota} | {loaded.Elementos.Count} elements | {loaded.DistanciaP0Pf} m");
return 0;
