/*
 * Tests RouteContentService saving and loading routes through CryptoBridge in Routes mode, using
 * RouteJsonContract JSON. Save normalises the route first, refuses to write a route with
 * validation errors, and writes compact JSON that drops fields an element's type does not use.
 * Load validates by default and throws RouteValidationException listing every issue. LoadHeader
 * returns null in the cases where Load throws.
 */
using Newtonsoft.Json.Linq;
using VelviNex.Shared.Content;
using VelviNex.Shared.Crypto;
using VelviNex.Shared.Models.Routes;
using VelviNex.Shared.Serialization;
using VelviNex.Shared.Validation;
using Xunit;

namespace Core.Tests.Content;

public class RouteContentTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("routes").FullName;

    private static Elemento El(TipoElemento tipo, int ordem, double distancia) => new() { Tipo = tipo, Ordem = ordem, DistanciaM = distancia };

    [Fact]
    public void Save_normalises_writes_compact_json_and_Load_gives_the_same_route()
    {
        var path = Path.Combine(_dir, "linha7.rou");
        var cruzamento = El(TipoElemento.Cruzamento, 3, 200);
        cruzamento.TipoSemaforo = TipoSemaforo.Inteligente;
        var semaforo = El(TipoElemento.Semaforo, 4, 300);
        semaforo.TipoSemaforo = TipoSemaforo.Veicular;
        semaforo.Pistas = 2;
        var pedagio = El(TipoElemento.Pedagio, 5, 450);
        pedagio.Pedagio = new DadosPedagio { Preco = 7.5, ComprimentoM = 30, LadoCabine = Lado.Direita };
        var terminal = El(TipoElemento.Terminal, 1, 0);
        terminal.Terminal = new DadosTerminal
        {
            LarguraM = 40,
            ComprimentoM = 60,
            ListaPlataformas = { new DadosPlataformaTerminal { Numero = 1, PosX = 10, PosY = 20 } },
            ListaPortoes = { new DadosPortao { Nome = "Portão A", PosX = 20, PosY = 1 } }
        };
        // Elements are listed out of order here; the JSON checks below rely on Save having sorted
        // them by Ordem.
        var rota = new Rota { Operador = "Op", Veiculos = { "bus1" }, Elementos = { pedagio, terminal, El(TipoElemento.Rua, 2, 100), semaforo, cruzamento } };

        Assert.False(RouteContentService.Save(path, rota).HasErrors);
        // Empty id and name are filled from the file name without its extension. DistanciaP0Pf
        // becomes 450, the DistanciaM of the Pedagio element that ends the sorted route.
        Assert.Equal(("linha7", "linha7", 450d), (rota.IdRota, rota.NomeRota, rota.DistanciaP0Pf));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, rota.Elementos.Select(e => e.Ordem));

        Assert.True(CryptoBridge.TryReadUtf8(CryptoMode.Routes, path, out var json));
        var jo = JObject.Parse(json);
        foreach (var key in new[] { "id_rota", "nome_rota", "operador", "tipo_rota", "ponto_inicial", "ponto_final", "distancia_p0_pf", "tmp_estimado", "intervalo_min", "elementos", "veiculos" })
            Assert.True(jo.ContainsKey(key), key);
        var els = (JArray)jo["elementos"]!;
        // In sorted order els[1] is the Rua, which keeps only distance, order and type. els[2] is
        // the Cruzamento with traffic-light type 3, and els[3] is the Semaforo with type 1 and two
        // lanes, so enums are written as numbers.
        Assert.Equal(new[] { "distancia_m", "ordem", "tipo" }, ((JObject)els[1]).Properties().Select(p => p.Name).Order());
        Assert.Equal(3, (int)els[2]["tipo_semaforo"]!);
        Assert.Equal((1, 2), ((int)els[3]["tipo_semaforo"]!, (int)els[3]["pistas"]!));
        // Lado.Direita is stored as 0.
        Assert.Equal(0, (int)els[4]["pedagio"]!["lado_cabine"]!);

        var loaded = RouteContentService.Load(path);
        // Comparing the full, non-compact JSON shows the round trip loses nothing. The Terminal
        // comes back with Pistas 1 though the test set none.
        Assert.Equal(RouteJsonContract.Serialize(rota, compact: false), RouteJsonContract.Serialize(loaded, compact: false));
        Assert.Equal(1, loaded.Elementos[0].Pistas);
        Assert.Equal("Portão A", loaded.Elementos[0].Terminal!.ListaPortoes.Single().Nome);
    }

    [Fact]
    public void Compact_json_keeps_the_traffic_light_type_only_on_crossings_and_lights()
    {
        // A traffic-light type on a Rua is dropped from compact JSON but kept when compact is
        // false.
        var rua = El(TipoElemento.Rua, 1, 0);
        rua.TipoSemaforo = TipoSemaforo.Pedestre;
        var json = JObject.Parse(RouteJsonContract.Serialize(new Rota { Elementos = { rua } }));
        Assert.Null(json["elementos"]![0]!["tipo_semaforo"]);
        Assert.Equal(TipoSemaforo.Pedestre, RouteJsonContract.Deserialize(RouteJsonContract.Serialize(new Rota { Elementos = { rua } }, compact: false)).Elementos[0].TipoSemaforo);
    }

    [Fact]
    public void Save_with_errors_writes_nothing_and_Load_reports_every_error()
    {
        var path = Path.Combine(_dir, "bad.rou");
        // A negative distance and a 10 m curve radius each give one error, reported in that order.
        var curva = El(TipoElemento.Curva, 1, -5);
        curva.Curva = new DadosCurva { RaioM = 10 };
        var bad = new Rota { Elementos = { curva } };

        var result = RouteContentService.Save(path, bad);
        Assert.Equal(new[] { "route.element.negative_distance", "route.curva.radius_too_small" }, result.Errors.Select(e => e.Code));
        Assert.False(File.Exists(path));

        // Writing the invalid JSON directly gets past Save's check, so Load meets it and throws.
        // The message joins each code and its bracketed arguments with " | ", and validate: false
        // returns the route anyway.
        Assert.True(CryptoBridge.EncryptUtf8(CryptoMode.Routes, RouteJsonContract.Serialize(bad), path));
        var ex = Assert.Throws<RouteValidationException>(() => RouteContentService.Load(path));
        Assert.Equal("route.element.negative_distance[1] | route.curva.radius_too_small[1|10.0]", ex.Message);
        Assert.Equal(2, ex.Issues.Count);
        Assert.Equal("bad", RouteContentService.Load(path, validate: false).IdRota);
    }

    [Fact]
    public void Load_and_LoadHeader_fail_on_missing_blank_and_undecryptable_files()
    {
        var path = Path.Combine(_dir, "h.rou");
        RouteContentService.Save(path, new Rota { NomeRota = "Centro", Operador = "Op", TipoRota = TipoRota.Circular, Elementos = { El(TipoElemento.Rua, 1, 10) } });
        // The header carries route type, name and operator.
        var header = RouteContentService.LoadHeader(path)!;
        Assert.Equal((TipoRota.Circular, "Centro", "Op"), (header.TipoRota, header.NomeRota, header.Operador));

        var vehicleFile = Path.Combine(_dir, "v.rou");
        CryptoBridge.EncryptUtf8(CryptoMode.Vehicles, "{}", vehicleFile);
        var plain = Path.Combine(_dir, "plain.rou");
        File.WriteAllText(plain, "{\"nome_rota\":\"x\"}");

        // A Vehicles-mode file, an unencrypted file, a missing path and a blank path all make
        // LoadHeader return null. For the same inputs Load throws InvalidOperationException,
        // FileNotFoundException and ArgumentException.
        foreach (var p in new[] { vehicleFile, plain, Path.Combine(_dir, "none.rou"), " " })
            Assert.Null(RouteContentService.LoadHeader(p));
        Assert.Throws<InvalidOperationException>(() => RouteContentService.Load(vehicleFile));
        Assert.Throws<FileNotFoundException>(() => RouteContentService.Load(Path.Combine(_dir, "none.rou")));
        Assert.Throws<ArgumentException>(() => RouteContentService.Load(" "));
    }
}
