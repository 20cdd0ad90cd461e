/*
 * Puts a Rota into a predictable shape. A null input becomes a new Rota, null strings and lists
 * become empty, an empty IdRota is taken from the source file name, and an empty NomeRota copies
 * IdRota. Elements are then filtered and sorted, and DistanciaP0Pf is filled from them when it is
 * not positive.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelviNex.Shared.Models.Routes;

namespace VelviNex.Shared.Normalization
{
    /// <summary>
    /// Normalizes a loaded Rota before editor/IO consumption.
    /// </summary>
    public static class RouteNormalizer
    {
        /// <summary>
        /// Changes and returns the given instance; only a null input produces a fresh Rota.
        /// </summary>
        public static Rota Normalize(Rota? rota, string? sourcePath = null)
        {
            if (rota == null)
                rota = new Rota();

            rota.IdRota ??= "";
            rota.NomeRota ??= "";
            rota.Operador ??= "";
            rota.PontoInicial ??= "";
            rota.PontoFinal ??= "";
            rota.Elementos ??= new List<Elemento>();
            rota.Veiculos ??= new List<string>();

            if (string.IsNullOrWhiteSpace(rota.IdRota) && !string.IsNullOrWhiteSpace(sourcePath))
                rota.IdRota = Path.GetFileNameWithoutExtension(sourcePath);

            // Runs after the IdRota fill, so a route with neither value also takes its name from
            // the file name.
            if (string.IsNullOrWhiteSpace(rota.NomeRota))
                rota.NomeRota = rota.IdRota ?? "";

            // Null elements are dropped, and an Ordem of 0 or less sorts last, with ties broken by
            // DistanciaM: Ordem 2, 0, 1 becomes 1, 2, 0. The list is replaced, not sorted in
            // place.
            rota.Elementos = rota.Elementos!
                .Where(e => e != null)
                .OrderBy(e => e.Ordem <= 0 ? int.MaxValue : e.Ordem)
                .ThenBy(e => e.DistanciaM)
                .ToList();

            // Elements at DistanciaM 100 and 250 give 250; a positive existing value is kept.
            if (rota.DistanciaP0Pf <= 0 && rota.Elementos.Count > 0)
                rota.DistanciaP0Pf = rota.Elementos.Max(e => e.DistanciaM);

            return rota;
        }
    }
}
