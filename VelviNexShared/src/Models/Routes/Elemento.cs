namespace VelviNex.Shared.Models.Routes
{
    /// <summary>
    /// One element of a route at DistanciaM metres. Only the data object matching Tipo is read; the
    /// others stay null.
    /// </summary>
    public class Elemento
    {
        public TipoElemento Tipo { get; set; }
        public int Ordem { get; set; }
        public double DistanciaM { get; set; }
        public TipoSemaforo TipoSemaforo { get; set; }
        /// <summary>
        /// Lane count, 1 unless set; the compact writer drops it at 1, so a missing key reads back
        /// as 1.
        /// </summary>
        public int Pistas { get; set; } = 1;

        public DadosCurva? Curva { get; set; }
        public DadosInclinacao? Inclinacao { get; set; }
        public DadosViaduto? Viaduto { get; set; }
        public DadosTunel? Tunel { get; set; }
        public DadosPonte? Ponte { get; set; }
        public DadosTerminal? Terminal { get; set; }
        public DadosGaragem? Garagem { get; set; }
        public DadosPosto? Posto { get; set; }
        public DadosRotatoria? Rotatoria { get; set; }
        public DadosPonto? Ponto { get; set; }
        public DadosRadar? Radar { get; set; }
        public DadosPlaca? Placa { get; set; }
        public DadosQuebraMola? QuebraMola { get; set; }
        public DadosPedagio? Pedagio { get; set; }
    }
}
