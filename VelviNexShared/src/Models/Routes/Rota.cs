using System.Collections.Generic;

namespace VelviNex.Shared.Models.Routes
{
    /// <summary>
    /// A route file's content: the header written to every .rou, then its elements in order and the
    /// vehicle ids allowed on it.
    /// </summary>
    public class Rota
    {
        public string IdRota { get; set; } = "";
        public string NomeRota { get; set; } = "";
        public string Operador { get; set; } = "";
        public TipoRota TipoRota { get; set; }
        public string PontoInicial { get; set; } = "";
        public string PontoFinal { get; set; } = "";
        public double DistanciaP0Pf { get; set; }
        public int TmpEstimado { get; set; }
        public int IntervaloMin { get; set; }

        public List<Elemento> Elementos { get; set; } = new List<Elemento>();
        public List<string> Veiculos { get; set; } = new List<string>();
    }
}
