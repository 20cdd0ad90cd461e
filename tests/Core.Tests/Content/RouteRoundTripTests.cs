using VelviNex.Shared.Content;
using VelviNex.Shared.Models.Routes;
using Xunit;

namespace Core.Tests.Content;

public class RouteRoundTripTests
{
    [Fact]
    public void Save_then_Load_keeps_the_header_and_a_terminal_element()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "linha12.rou");
        var rota = new Rota
        {
            NomeRota = "Linha 12",
            Operador = "Viação Teste",
            TipoRota = TipoRota.LinhaUrbana,
            Elementos =
            {
                new Elemento
                {
                    Tipo = TipoElemento.Terminal,
                    Ordem = 1,
                    Terminal = new DadosTerminal
                    {
                        LarguraM = 40,
                        ComprimentoM = 60,
                        ListaPlataformas = { new DadosPlataformaTerminal { Numero = 1, PosX = 10, PosY = 20 } },
                        ListaPortoes = { new DadosPortao { Nome = "Portão A", PosX = 20, PosY = 1 } }
                    }
                },
                new Elemento { Tipo = TipoElemento.Rua, Ordem = 2, DistanciaM = 300 }
            }
        };

        Assert.False(RouteContentService.Save(path, rota).HasErrors);
        var loaded = RouteContentService.Load(path);

        Assert.Equal(("linha12", "Linha 12", "Viação Teste", TipoRota.LinhaUrbana, 300d), (loaded.IdRota, loaded.NomeRota, loaded.Operador, loaded.TipoRota, loaded.DistanciaP0Pf));
        Assert.Equal(new[] { TipoElemento.Terminal, TipoElemento.Rua }, loaded.Elementos.Select(e => e.Tipo));
        Assert.Equal("Portão A", loaded.Elementos[0].Terminal!.ListaPortoes.Single().Nome);
        Assert.Equal(10, loaded.Elementos[0].Terminal!.ListaPlataformas.Single().PosX);
    }
}
