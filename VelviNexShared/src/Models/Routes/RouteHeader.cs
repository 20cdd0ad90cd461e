namespace VelviNex.Shared.Models.Routes
{
    /// <summary>
    /// Lightweight header information of a Route file (without heavy element list).
    /// </summary>
    public class RouteHeader
    {
        /// <summary>
        /// Only these three fields, so listing routes needs no element data.
        /// </summary>
        public TipoRota TipoRota { get; set; }
        public string NomeRota { get; set; } = string.Empty;
        public string Operador { get; set; } = string.Empty;
    }
}
