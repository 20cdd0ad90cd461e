using System.Collections.Generic;

namespace VelviNex.Shared.Models.Routes
{
    /// <summary>
    /// A terminal in metres with its own platform and gate lists. Platforms point at gates through
    /// PortaoEntradaId and PortaoSaidaId.
    /// </summary>
    public class DadosTerminal
    {
        public double LarguraM { get; set; }
        public double ComprimentoM { get; set; }
        public string Descricao { get; set; } = "";
        public bool Coberto { get; set; } = true;
        public Lado LadoEntrada { get; set; } = Lado.Direita;
        
        // Actual planned list of platforms within this Terminal
        public List<DadosPlataformaTerminal> ListaPlataformas { get; set; } = new List<DadosPlataformaTerminal>();
        
        // List of gates inside this terminal
        public List<DadosPortao> ListaPortoes { get; set; } = new List<DadosPortao>();
    }
}
