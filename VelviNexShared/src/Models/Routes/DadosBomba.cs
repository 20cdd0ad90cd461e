/*
 * Data holder for PosX, PosY, AnguloGraus and Numero; the default Numero renders as "Bomba 1".
 */
namespace VelviNex.Shared.Models.Routes
{
    public class DadosBomba
    {
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double AnguloGraus { get; set; }
        
        // Extra
        public int Numero { get; set; } = 1;

        public override string ToString() => $"Bomba {Numero}";
    }
}
