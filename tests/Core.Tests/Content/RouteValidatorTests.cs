/*
 * Drives RouteValidator with single elements built at or just past their limits, and with whole
 * routes for route-level rules. Codes places each element second, at Ordem 2 and 100 m, after a
 * plain Rua at Ordem 1. Valid rows must then report no error, and each broken row must report its
 * own code. The rules for a route's first element are tested on their own at the end.
 */
using VelviNex.Shared.Models.Routes;
using VelviNex.Shared.Validation;
using Xunit;

namespace Core.Tests.Content;

public class RouteValidatorTests
{
    /// <summary>
    /// The helpers give default positions: gates at (20, 1), platforms and spots at y 20, and pumps
    /// at y 40, inside the 40 by 60 area the container helpers use.
    /// </summary>
    private static DadosPortao Gate(string nome, double x = 20, double y = 1) => new() { Nome = nome, PosX = x, PosY = y };
    private static DadosPlataformaTerminal Plat(int n, double x, double y = 20) => new() { Numero = n, PosX = x, PosY = y };
    private static DadosVaga Spot(int n, double x, double y = 20) => new() { Numero = n, PosX = x, PosY = y };
    private static DadosBomba Pump(int n, double x, double y = 40) => new() { Numero = n, PosX = x, PosY = y };

    /// <summary>
    /// Term, Garage and Posto sort loose items by type into their lists, so a call like
    /// Term(Plat(1, 10), Gate("A")) needs no named arguments. Items of a type the element does not
    /// hold are ignored.
    /// </summary>
    private static Elemento Term(params object[] items) => new()
    {
        Tipo = TipoElemento.Terminal,
        Terminal = new DadosTerminal { LarguraM = 40, ComprimentoM = 60, ListaPlataformas = items.OfType<DadosPlataformaTerminal>().ToList(), ListaPortoes = items.OfType<DadosPortao>().ToList() }
    };

    private static Elemento Garage(params object[] items) => new()
    {
        Tipo = TipoElemento.Garagem,
        Garagem = new DadosGaragem { LarguraM = 40, ComprimentoM = 60, ListaVagas = items.OfType<DadosVaga>().ToList(), ListaPortoes = items.OfType<DadosPortao>().ToList() }
    };

    private static Elemento Posto(bool refuel, params object[] items) => new()
    {
        Tipo = TipoElemento.Posto,
        Posto = new DadosPosto { LarguraM = 40, ComprimentoM = 60, TemAbastecimento = refuel, ListaVagas = items.OfType<DadosVaga>().ToList(), ListaBombas = items.OfType<DadosBomba>().ToList(), ListaPortoes = items.OfType<DadosPortao>().ToList() }
    };

    /// <summary>
    /// Runs the optional setter on a new element, so each theory row is one expression.
    /// </summary>
    private static Elemento El(TipoElemento tipo, Action<Elemento>? set = null)
    {
        var el = new Elemento { Tipo = tipo };
        set?.Invoke(el);
        return el;
    }

    /// <summary>The codes reported for a plain street followed by the element under test.</summary>
    private static string[] Codes(Elemento el)
    {
        // Mutates the element passed in, overwriting its Ordem and DistanciaM.
        el.Ordem = 2;
        el.DistanciaM = 100;
        return RouteValidator.Validate(new Rota { Elementos = { new Elemento { Tipo = TipoElemento.Rua, Ordem = 1 }, el } }).Errors.Select(e => e.Code).ToArray();
    }

    /// <summary>
    /// Most rows sit at an edge matched by a broken row below: curve radius 20 against 19.9,
    /// roundabout radius 10 and 200 against 9.9 and 200.1, slope -25 against 25.1, and tunnel
    /// height 3.5 against 3.4. The last Posto shows "Entrada 9" passing beside pump 1 and spot 2,
    /// whereas "Saída 3" fails beside platform 3.
    /// </summary>
    public static TheoryData<Elemento> ValidElements => new()
    {
        El(TipoElemento.Curva, e => e.Curva = new DadosCurva { RaioM = 20 }),
        El(TipoElemento.Rotatoria, e => e.Rotatoria = new DadosRotatoria { RaioM = 200, TotalSaidas = 2, NumeroSaida = 2 }),
        El(TipoElemento.Rotatoria, e => e.Rotatoria = new DadosRotatoria { RaioM = 10 }),
        El(TipoElemento.Aclive, e => e.Inclinacao = new DadosInclinacao { InclinacaoPct = -25, ComprimentoM = 50 }),
        El(TipoElemento.Viaduto, e => e.Viaduto = new DadosViaduto { AlturaM = 0, ComprimentoM = 50 }),
        El(TipoElemento.Tunel, e => e.Tunel = new DadosTunel { AlturaM = 3.5, ComprimentoM = 50 }),
        El(TipoElemento.Ponte, e => e.Ponte = new DadosPonte { ComprimentoM = 1 }),
        El(TipoElemento.Ponto, e => e.Ponto = new DadosPonto()),
        El(TipoElemento.Radar, e => e.Radar = new DadosRadar()),
        El(TipoElemento.Placa, e => e.Placa = new DadosPlaca { Descricao = "Centro" }),
        El(TipoElemento.QuebraMola, e => e.QuebraMola = new DadosQuebraMola { ComprimentoM = 2 }),
        El(TipoElemento.Pedagio, e => e.Pedagio = new DadosPedagio { ComprimentoM = 20 }),
        El(TipoElemento.Semaforo, e => e.TipoSemaforo = TipoSemaforo.Pedestre),
        Term(Plat(1, 10), Gate("Portão A")),
        Garage(Spot(1, 10), Gate("Portão A")),
        Posto(true, Pump(1, 10), Spot(2, 20), Gate("Saída"), Gate("Entrada 9", x: 30)),
        El(TipoElemento.Rua)
    };

    [Theory, MemberData(nameof(ValidElements))]
    public void Elements_at_their_limits_pass(Elemento el) => Assert.Empty(Codes(el));

    /// <summary>
    /// A type left without its data gives a ".null" code. Number conflicts come from a gate name
    /// whose number matches a platform or spot ("Saída 3" with platform 3, "G4" with spot 4), or
    /// from a pump and a spot sharing number 2. In the geometry rows, platforms at (10, 20) and
    /// (11, 21) collide, x 41 lies outside the 40 by 60 area, and x 1.5 leaves too little room to
    /// manoeuvre. A gate at y 2.5 instead of 1 is not at the front. On a two-exit roundabout exit 2
    /// passes while exit 1 is reported as a U-turn.
    /// </summary>
    public static TheoryData<string, Elemento> BrokenElements => new()
    {
        { "route.curva.radius_too_small", El(TipoElemento.Curva, e => e.Curva = new DadosCurva { RaioM = 19.9 }) },
        { "route.curva.null", El(TipoElemento.Curva) },
        { "route.rotatoria.radius_too_small", El(TipoElemento.Rotatoria, e => e.Rotatoria = new DadosRotatoria { RaioM = 9.9 }) },
        { "route.rotatoria.radius_too_large", El(TipoElemento.Rotatoria, e => e.Rotatoria = new DadosRotatoria { RaioM = 200.1 }) },
        { "route.rotatoria.invalid_total_exits", El(TipoElemento.Rotatoria, e => e.Rotatoria = new DadosRotatoria { TotalSaidas = 1, NumeroSaida = 1 }) },
        { "route.rotatoria.invalid_exit", El(TipoElemento.Rotatoria, e => e.Rotatoria = new DadosRotatoria { NumeroSaida = 5 }) },
        { "route.rotatoria.uturn", El(TipoElemento.Rotatoria, e => e.Rotatoria = new DadosRotatoria { TotalSaidas = 2, NumeroSaida = 1 }) },
        { "route.inclinacao.extreme_slope", El(TipoElemento.Declive, e => e.Inclinacao = new DadosInclinacao { InclinacaoPct = 25.1, ComprimentoM = 50 }) },
        { "route.inclinacao.invalid_length", El(TipoElemento.Aclive, e => e.Inclinacao = new DadosInclinacao { InclinacaoPct = 5 }) },
        { "route.viaduto.low_height", El(TipoElemento.Viaduto, e => e.Viaduto = new DadosViaduto { AlturaM = 2.9, ComprimentoM = 50 }) },
        { "route.viaduto.invalid_length", El(TipoElemento.Viaduto, e => e.Viaduto = new DadosViaduto()) },
        { "route.tunel.invalid_height", El(TipoElemento.Tunel, e => e.Tunel = new DadosTunel { AlturaM = 3.4, ComprimentoM = 50 }) },
        { "route.tunel.invalid_length", El(TipoElemento.Tunel, e => e.Tunel = new DadosTunel()) },
        { "route.ponte.invalid_length", El(TipoElemento.Ponte, e => e.Ponte = new DadosPonte()) },
        { "route.ponto.null", El(TipoElemento.Ponto) },
        { "route.radar.invalid_speed", El(TipoElemento.Radar, e => e.Radar = new DadosRadar { VelocidadeLimite = 0 }) },
        { "route.placa.empty", El(TipoElemento.Placa, e => e.Placa = new DadosPlaca { Descricao = " " }) },
        { "route.quebramola.invalid_length", El(TipoElemento.QuebraMola, e => e.QuebraMola = new DadosQuebraMola()) },
        { "route.pedagio.invalid_length", El(TipoElemento.Pedagio, e => e.Pedagio = new DadosPedagio()) },
        { "route.pedagio.negative_price", El(TipoElemento.Pedagio, e => e.Pedagio = new DadosPedagio { ComprimentoM = 10, Preco = -1 }) },
        { "route.semaforo.unknown_type", El(TipoElemento.Semaforo) },
        { "route.terminal.no_platforms", Term(Gate("A")) },
        { "route.terminal.no_exits", Term(Plat(1, 10)) },
        { "route.terminal.duplicate_platforms", Term(Plat(1, 10), Plat(1, 20), Gate("A")) },
        { "route.terminal.duplicate_gates", Term(Plat(1, 10), Gate("A"), Gate("A", x: 30)) },
        { "route.terminal.gate_platform_conflict", Term(Plat(3, 10), Gate("Saída 3")) },
        { "route.collision", Term(Plat(1, 10), Plat(2, 11, 21), Gate("A")) },
        { "route.out_of_bounds", Term(Plat(1, 41), Gate("A")) },
        { "route.insufficient_maneuver_margin", Term(Plat(1, 1.5), Gate("A")) },
        { "route.gate_not_at_front", Term(Plat(1, 10), Gate("A", y: 2.5)) },
        { "route.garage.no_spots", Garage(Gate("A")) },
        { "route.garage.no_exits", Garage(Spot(1, 10)) },
        { "route.garage.duplicate_spots", Garage(Spot(1, 10), Spot(1, 20), Gate("A")) },
        { "route.garage.duplicate_gates", Garage(Spot(1, 10), Gate("A"), Gate("A", x: 30)) },
        { "route.garage.gate_spot_conflict", Garage(Spot(4, 10), Gate("G4")) },
        { "route.posto.no_pumps_or_spots", Posto(false, Gate("A")) },
        { "route.posto.no_exits", Posto(false, Spot(1, 10)) },
        { "route.posto.refuel_without_pumps", Posto(true, Spot(1, 10), Gate("A")) },
        { "route.posto.duplicate_pumps", Posto(true, Pump(1, 10), Pump(1, 20), Gate("A")) },
        { "route.posto.duplicate_gates", Posto(true, Pump(1, 10), Gate("A"), Gate("A", x: 30)) },
        { "route.posto.number_conflict", Posto(true, Pump(2, 10), Spot(2, 20), Gate("A")) },
        { "route.posto.duplicate_spots", Posto(false, Spot(1, 10), Spot(1, 20), Gate("A")) }
    };

    /// <summary>
    /// Uses Contains rather than Equal because a broken element may raise other codes besides the
    /// one under test.
    /// </summary>
    [Theory, MemberData(nameof(BrokenElements))]
    public void Each_broken_element_reports_its_code(string code, Elemento el) => Assert.Contains(code, Codes(el));

    [Fact]
    public void Route_level_rules_report_order_distance_intersection_and_null_problems()
    {
        // A null route and a null element list each give exactly one code.
        Assert.Equal("route.null", RouteValidator.Validate(null!).Errors.Single().Code);
        Assert.Equal("route.no_elements", RouteValidator.Validate(new Rota { Elementos = null! }).Errors.Single().Code);

        var garage = Garage(Spot(1, 10), Gate("A"));
        garage.DistanciaM = 100;
        // The Cruzamento repeats Ordem 1. It sits at 114.9 m, 14.9 m past the garage at 100 m, and
        // is reported as redundant. The null fourth element and the negative fifth are reported by
        // position. The garage and the last Rua both keep the default Ordem 0, yet no duplicate is
        // reported for 0.
        var rota = new Rota
        {
            Elementos =
            {
                new Elemento { Tipo = TipoElemento.Rua, Ordem = 1 }, garage,
                new Elemento { Tipo = TipoElemento.Cruzamento, Ordem = 1, DistanciaM = 114.9 },
                null!,
                new Elemento { Tipo = TipoElemento.Rua, DistanciaM = -1 }
            }
        };
        // Joining each code with its message checks both. The messages carry the duplicated order
        // or 1-based element positions, so "3|2" is the third element against the second.
        var issues = RouteValidator.Validate(rota).Errors.Select(e => e.Code + ":" + e.Message);
        Assert.Equal(new[] { "route.duplicate_orders:1", "route.redundant_intersection:3|2", "route.element.null:4", "route.element.negative_distance:5" }, issues);
    }

    [Fact]
    public void A_first_terminal_garage_or_station_needs_somewhere_to_spawn()
    {
        // Keeps only "route.start" codes, so a first element's other errors do not matter here.
        string[] StartCodes(Elemento first) => RouteValidator.Validate(new Rota { Elementos = { first } }).Errors.Select(e => e.Code).Where(c => c.StartsWith("route.start")).ToArray();

        // An empty Terminal, Garagem or Posto as the first element has nowhere to spawn. One gate
        // in a Terminal, or one pump in a Posto, is enough.
        Assert.Equal(new[] { "route.start.terminal.no_spawn" }, StartCodes(Term()));
        Assert.Equal(new[] { "route.start.garage.no_spawn" }, StartCodes(Garage()));
        Assert.Equal(new[] { "route.start.posto.no_spawn" }, StartCodes(Posto(false)));
        Assert.Empty(StartCodes(Term(Gate("A"))));
        Assert.Empty(StartCodes(Posto(false, Pump(1, 10))));
    }
}
