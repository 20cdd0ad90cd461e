/*
 * Data holder with Nome, size, a Lado defaulting to Direita and three lists that start empty.
 * TemRestaurante and TemBanheiro each have their own X/Y coordinates, while TemAbastecimento has
 * none.
 */
using System.Collections.Generic;

namespace VelviNex.Shared.Models.Routes
{
    public class DadosPosto
    {
        public string Nome { get; set; } = "";
        public double LarguraM { get; set; }
        public double ComprimentoM { get; set; }
        public bool TemRestaurante { get; set; }
        /// <summary>
        /// Coordinates keep their values when the matching flag is false; nothing here clears them.
        /// </summary>
        public double RestaurantePosX { get; set; }
        public double RestaurantePosY { get; set; }
        public bool TemBanheiro { get; set; }
        public double BanheiroPosX { get; set; }
        public double BanheiroPosY { get; set; }
        public bool TemAbastecimento { get; set; }
        public Lado Lado { get; set; } = Lado.Direita;
        
        public List<DadosBomba> ListaBombas { get; set; } = new List<DadosBomba>();
        public List<DadosVaga> ListaVagas { get; set; } = new List<DadosVaga>();
        public List<DadosPortao> ListaPortoes { get; set; } = new List<DadosPortao>();
    }
}
