/*
 * Data holder whose defaults are RaioM 15.0, SentidoHorario false, TotalSaidas 4 and NumeroSaida
 * 2.
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosRotatoria
    {
        public double RaioM { get; set; } = 15.0;
        public bool SentidoHorario { get; set; } = false;
        public int TotalSaidas { get; set; } = 4;
        public int NumeroSaida { get; set; } = 2;
    }
}
