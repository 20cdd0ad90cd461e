/*
 * Data holder for LarguraM, ComprimentoM, TemManutencao (false) and LadoEntrada (Direita), plus
 * DadosVaga and DadosPortao lists that start empty rather than null.
 */
using System.Collections.Generic;

namespace VelviNex.Shared.Models.Routes
{
    public class DadosGaragem
    {
        public double LarguraM { get; set; }
        public double ComprimentoM { get; set; }
        public bool TemManutencao { get; set; } = false;
        public Lado LadoEntrada { get; set; } = Lado.Direita;
        
        public List<DadosVaga> ListaVagas { get; set; } = new List<DadosVaga>();
        public List<DadosPortao> ListaPortoes { get; set; } = new List<DadosPortao>();
    }
}
