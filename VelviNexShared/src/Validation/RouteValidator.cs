/*
 * Checks a route (Rota) and its ordered elements, and gathers every problem it finds as a keyed
 * error in one ValidationResult instead of stopping at the first one. Validate is the only public
 * entry point. It returns early for a null route or an empty route, flags repeated positive order
 * values, and then walks the elements in list order. For each element it runs shared checks and
 * then calls the checker for that element's type. The terminal, garage and fuel-station checkers
 * each build one list of typed, named positions that CheckCollisions and CheckBounds both scan.
 * Error details are strings that usually start with the element's 1-based position, with extra
 * fields separated by '|'.
 */
using VelviNex.Shared.Models.Routes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VelviNex.Shared.Validation;

public static class RouteValidator
{
    /// <summary>
    /// CheckBounds uses this margin in two ways: as the inset that platform, spot and pump centers
    /// must keep from every edge, and as the largest Y a gate may have.
    /// </summary>
    private const double MinDistanceMargin = 2; // Distance in meters

    /// <summary>
    /// Joins every digit character in the text, wherever it sits, and parses the result, so "G1-B2"
    /// yields 12. Returns -1 for null or whitespace text, for text with no digits, and when parsing
    /// fails, for example when the digits overflow int.
    /// </summary>
    private static int ExtractNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return -1;
        string digits = new string(text.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : -1;
    }

    /// <summary>
    /// Runs the checks in a fixed order: route-level checks, then one pass over the elements, then
    /// the start-point rule on the first element. All of them write into the same result, so one
    /// element can collect several errors from different stages.
    /// </summary>
    public static ValidationResult Validate(Rota rota)
    {
        var result = new ValidationResult();

        if (rota == null)
        {
            result.AddError("route.null", "Route is null.");
            return result;
        }

        // A null element list is treated like an empty one, so both cases give the single
        // no_elements error and skip every other check.
        var elements = rota.Elementos ?? new List<Elemento>();
        if (elements.Count == 0)
        {
            result.AddError("route.no_elements", "Route has no elements.");
            return result;
        }

        // 1. Order uniqueness
        var duplicates = elements
            .Where(e => e != null)
            .GroupBy(e => e.Ordem)
            .Where(g => g.Key > 0 && g.Skip(1).Any())
            .Select(g => g.Key)
            .ToArray();

        // The grouping above skips null elements and ignores Ordem values of zero or below, so
        // several elements may share order 0 without error. Each repeated value is listed once:
        // orders 1, 3, 3, 5, 5, 5 give "3, 5".
        if (duplicates.Length > 0)
        {
            result.AddError("route.duplicate_orders", string.Join(", ", duplicates));
        }

        // 2. Element validations and Redundant Intersections
        for (int i = 0; i < elements.Count; i++)
        {
            var el = elements[i];
            // A null element is reported with its 1-based position and then skipped completely,
            // including the neighbour check and the type dispatch.
            if (el == null)
            {
                result.AddError("route.element.null", (i + 1).ToString(CultureInfo.InvariantCulture));
                continue;
            }

            // A negative distance is reported, but the element still goes through the remaining
            // checks.
            if (el.DistanciaM < 0)
            {
                result.AddError("route.element.negative_distance", (i + 1).ToString(CultureInfo.InvariantCulture));
            }

            // Redundant Intersections check
            if (el.Tipo == TipoElemento.Cruzamento && i > 0)
            {
                // Only the directly preceding list entry is compared. The i > 0 guard keeps the
                // index in range, and a null predecessor ends the check.
                var prev = elements[i - 1];
                if (prev != null && 
                    (prev.Tipo == TipoElemento.Garagem || prev.Tipo == TipoElemento.Terminal || prev.Tipo == TipoElemento.Posto))
                {
                    // Distances closer than 15 flag the intersection. For example, a fuel station
                    // at 100 followed by an intersection at 110 differ by 10, so element 3 after
                    // element 2 gives the detail "3|2", with the current position first and the
                    // previous position second.
                    if (Math.Abs(el.DistanciaM - prev.DistanciaM) < 15)
                    {
                        result.AddError("route.redundant_intersection", $"{i + 1}|{i}");
                    }
                }
            }

            // Types with no case here, such as Cruzamento, get no type-specific check. Aclive and
            // Declive share one checker.
            switch (el.Tipo)
            {
                case TipoElemento.Curva:
                    ValidateCurva(el, i, result);
                    break;
                case TipoElemento.Aclive:
                case TipoElemento.Declive:
                    ValidateInclinacao(el, i, result);
                    break;
                case TipoElemento.Viaduto:
                    ValidateViaduto(el, i, result);
                    break;
                case TipoElemento.Tunel:
                    ValidateTunel(el, i, result);
                    break;
                case TipoElemento.Ponte:
                    ValidatePonte(el, i, result);
                    break;
                case TipoElemento.Terminal:
                    ValidateTerminal(el, i, result);
                    break;
                case TipoElemento.Garagem:
                    ValidateGarage(el, i, result);
                    break;
                case TipoElemento.Posto:
                    ValidatePosto(el, i, result);
                    break;
                case TipoElemento.Rotatoria:
                    ValidateRotatoria(el, i, result);
                    break;
                case TipoElemento.Ponto:
                    ValidatePonto(el, i, result);
                    break;
                case TipoElemento.Radar:
                    ValidateRadar(el, i, result);
                    break;
                case TipoElemento.Placa:
                    ValidatePlaca(el, i, result);
                    break;
                case TipoElemento.QuebraMola:
                    ValidateQuebraMola(el, i, result);
                    break;
                case TipoElemento.Pedagio:
                    ValidatePedagio(el, i, result);
                    break;
                case TipoElemento.Semaforo:
                    ValidateSemaforo(el, i, result);
                    break;
            }
        }

        // 3. Start Point Rule
        var first = elements[0];
        // elements[0] must exist, because an empty list returned earlier. A null first element was
        // already reported in the loop, so it is skipped here.
        if (first != null)
        {
            // A start facility counts as having a spawn if any of its lists is non-empty. A
            // terminal with gates but no platforms passes this rule even though ValidateTerminal
            // reported no_platforms. A terminal whose data is null gets both the terminal.null
            // error and this one.
            if (first.Tipo == TipoElemento.Terminal && !HasTerminalSpawn(first))
            {
                result.AddError("route.start.terminal.no_spawn", "Initial terminal has no spawn.");
            }
            if (first.Tipo == TipoElemento.Garagem && !HasGarageSpawn(first))
            {
                result.AddError("route.start.garage.no_spawn", "Initial garage has no spawn.");
            }
            if (first.Tipo == TipoElemento.Posto && !HasPostoSpawn(first))
            {
                result.AddError("route.start.posto.no_spawn", "Initial fuel station has no spawn.");
            }
        }

        // The returned result may hold no errors at all, and the caller must inspect it.
        return result;
    }

    /// <summary>
    /// Missing curve data stops the checks for this element. A radius below 20 is reported with one
    /// decimal, so 12.34 at position 4 gives "4|12.3". A radius of exactly 20 passes.
    /// </summary>
    private static void ValidateCurva(Elemento el, int index, ValidationResult result)
    {
        if (el.Curva == null)
        {
            result.AddError("route.curva.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (el.Curva.RaioM < 20)
        {
            result.AddError("route.curva.radius_too_small", $"{index + 1}|{el.Curva.RaioM:F1}");
        }
    }

    /// <summary>
    /// The checks are independent, so one roundabout can collect several errors. With TotalSaidas 0
    /// and NumeroSaida 0, for example, both invalid_total_exits and invalid_exit are reported.
    /// </summary>
    private static void ValidateRotatoria(Elemento el, int index, ValidationResult result)
    {
        if (el.Rotatoria == null)
        {
            result.AddError("route.rotatoria.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        // The radius must lie in the closed range 10 to 200. Values outside it are reported with
        // one decimal.
        if (el.Rotatoria.RaioM < 10)
        {
            result.AddError("route.rotatoria.radius_too_small", $"{index + 1}|{el.Rotatoria.RaioM:F1}");
        }

        if (el.Rotatoria.RaioM > 200)
        {
            result.AddError("route.rotatoria.radius_too_large", $"{index + 1}|{el.Rotatoria.RaioM:F1}");
        }

        if (el.Rotatoria.TotalSaidas <= 1)
        {
            result.AddError("route.rotatoria.invalid_total_exits", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        // The exit number must lie between 1 and TotalSaidas inclusive. The detail carries the
        // total number of exits, not the exit that was chosen.
        if (el.Rotatoria.NumeroSaida <= 0 || el.Rotatoria.NumeroSaida > el.Rotatoria.TotalSaidas)
        {
            result.AddError("route.rotatoria.invalid_exit", $"{index + 1}|{el.Rotatoria.TotalSaidas}");
        }

        // Exit 1 of 2 passes the range checks above, so this rule is the only one that rejects it.
        if (el.Rotatoria.NumeroSaida == 1 && el.Rotatoria.TotalSaidas == 2)
        {
            result.AddError("route.rotatoria.uturn", (index + 1).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Both climbs and descents come here. The slope limit compares the absolute value, so -30 and
    /// 30 are both flagged, while exactly 25 or -25 passes.
    /// </summary>
    private static void ValidateInclinacao(Elemento el, int index, ValidationResult result)
    {
        if (el.Inclinacao == null)
        {
            result.AddError("route.inclinacao.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (el.Inclinacao.ComprimentoM <= 0)
        {
            result.AddError("route.inclinacao.invalid_length", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (Math.Abs(el.Inclinacao.InclinacaoPct) > 25)
        {
            result.AddError("route.inclinacao.extreme_slope", $"{index + 1}|{el.Inclinacao.InclinacaoPct}");
        }
    }

    /// <summary>
    /// A height of zero or below skips the height check, so only heights strictly between 0 and 3
    /// are reported as low.
    /// </summary>
    private static void ValidateViaduto(Elemento el, int index, ValidationResult result)
    {
        if (el.Viaduto == null)
        {
            result.AddError("route.viaduto.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (el.Viaduto.ComprimentoM <= 0)
        {
            result.AddError("route.viaduto.invalid_length", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (el.Viaduto.AlturaM > 0 && el.Viaduto.AlturaM < 3)
        {
            result.AddError("route.viaduto.low_height", $"{index + 1}|{el.Viaduto.AlturaM:F1}");
        }
    }

    /// <summary>
    /// This follows the same pattern as the viaduct check, but the height floor is 3.5: a tunnel of
    /// 3.4 is flagged, while 0 skips the height check.
    /// </summary>
    private static void ValidateTunel(Elemento el, int index, ValidationResult result)
    {
        if (el.Tunel == null)
        {
            result.AddError("route.tunel.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (el.Tunel.ComprimentoM <= 0)
        {
            result.AddError("route.tunel.invalid_length", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (el.Tunel.AlturaM > 0 && el.Tunel.AlturaM < 3.5)
        {
            result.AddError("route.tunel.invalid_height", $"{index + 1}|{el.Tunel.AlturaM:F1}");
        }
    }

    /// <summary>
    /// A bridge is checked only for missing data and for a length that is not positive.
    /// </summary>
    private static void ValidatePonte(Elemento el, int index, ValidationResult result)
    {
        if (el.Ponte == null)
        {
            result.AddError("route.ponte.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (el.Ponte.ComprimentoM <= 0)
        {
            result.AddError("route.ponte.invalid_length", (index + 1).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Null platform or gate lists are replaced by empty ones, so every later step can assume
    /// non-null collections. Only the terminal data itself being null stops the checks early.
    /// </summary>
    private static void ValidateTerminal(Elemento el, int index, ValidationResult result)
    {
        if (el.Terminal == null)
        {
            result.AddError("route.terminal.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        var platforms = el.Terminal.ListaPlataformas ?? new List<DadosPlataformaTerminal>();
        var gates = el.Terminal.ListaPortoes ?? new List<DadosPortao>();

        if (platforms.Count == 0)
        {
            result.AddError("route.terminal.no_platforms", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (gates.Count == 0)
        {
            result.AddError("route.terminal.no_exits", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        // Duplicates in platforms
        var dupPlatforms = platforms.GroupBy(p => p.Numero)
            .Where(g => g.Skip(1).Any())
            .Select(g => g.Key)
            .ToList();
        // Platforms are grouped by Numero, and each repeated number is listed once.
        if (dupPlatforms.Count > 0)
        {
            result.AddError("route.terminal.duplicate_platforms", $"{index + 1}|{string.Join(", ", dupPlatforms)}");
        }

        // Duplicates in gates
        var dupGates = gates.GroupBy(g => g.Nome, StringComparer.Ordinal)
            .Where(g => g.Skip(1).Any())
            .Select(g => g.Key)
            .ToList();
        // Gate names are compared ordinally, so "Gate A" and "gate A" count as different gates.
        if (dupGates.Count > 0)
        {
            result.AddError("route.terminal.duplicate_gates", $"{index + 1}|{string.Join(", ", dupGates)}");
        }

        // Gate and platform number conflicts
        var platformNumbers = platforms.Select(p => p.Numero).ToHashSet();
        // A gate conflicts when the digits in its name equal a platform number. With platform 2
        // and gate "G2", for example, "G2" is reported.
        var conflictingGates = gates.Where(g => platformNumbers.Contains(ExtractNumber(g.Nome))).Select(g => g.Nome).ToList();
        if (conflictingGates.Count > 0)
        {
            result.AddError("route.terminal.gate_platform_conflict", $"{index + 1}|{string.Join(", ", conflictingGates)}");
        }

        // Positions and Bounds
        var items = platforms.Select(p => ("Platform", p.Numero.ToString(CultureInfo.InvariantCulture), p.PosX, p.PosY))
            .Concat(gates.Select(g => ("Gate", g.Nome, g.PosX, g.PosY)))
            .ToList();

        // Platforms and gates share one list, so collisions are found across kinds as well as
        // within them, such as a gate less than 2 m from a platform. LarguraM bounds X and
        // ComprimentoM bounds Y.
        CheckCollisions(items, index, "Terminal", result);
        CheckBounds(items, el.Terminal.LarguraM, el.Terminal.ComprimentoM, index, "Terminal", result);
    }

    /// <summary>
    /// Works the same way as the terminal check, but uses parking spots (ListaVagas) in place of
    /// platforms and its own error keys.
    /// </summary>
    private static void ValidateGarage(Elemento el, int index, ValidationResult result)
    {
        if (el.Garagem == null)
        {
            result.AddError("route.garage.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        var spots = el.Garagem.ListaVagas ?? new List<DadosVaga>();
        var gates = el.Garagem.ListaPortoes ?? new List<DadosPortao>();

        if (spots.Count == 0)
        {
            result.AddError("route.garage.no_spots", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (gates.Count == 0)
        {
            result.AddError("route.garage.no_exits", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        var dupSpots = spots.GroupBy(v => v.Numero)
            .Where(g => g.Skip(1).Any())
            .Select(g => g.Key)
            .ToList();
        if (dupSpots.Count > 0)
        {
            result.AddError("route.garage.duplicate_spots", $"{index + 1}|{string.Join(", ", dupSpots)}");
        }

        var dupGates = gates.GroupBy(g => g.Nome, StringComparer.Ordinal)
            .Where(g => g.Skip(1).Any())
            .Select(g => g.Key)
            .ToList();
        if (dupGates.Count > 0)
        {
            result.AddError("route.garage.duplicate_gates", $"{index + 1}|{string.Join(", ", dupGates)}");
        }

        var spotNumbers = spots.Select(v => v.Numero).ToHashSet();
        // A gate whose name digits equal a spot number is reported by its full name. For example,
        // spot 5 and gate "P5" conflict.
        var conflictingGates = gates.Where(g => spotNumbers.Contains(ExtractNumber(g.Nome))).Select(g => g.Nome).ToList();
        if (conflictingGates.Count > 0)
        {
            result.AddError("route.garage.gate_spot_conflict", $"{index + 1}|{string.Join(", ", conflictingGates)}");
        }

        var items = spots.Select(s => ("Spot", s.Numero.ToString(CultureInfo.InvariantCulture), s.PosX, s.PosY))
            .Concat(gates.Select(g => ("Gate", g.Nome, g.PosX, g.PosY)))
            .ToList();

        CheckCollisions(items, index, "Garage", result);
        CheckBounds(items, el.Garagem.LarguraM, el.Garagem.ComprimentoM, index, "Garage", result);
    }

    /// <summary>
    /// Nulls are handled like the other facility checks, but there are three item kinds here:
    /// spots, pumps and gates.
    /// </summary>
    private static void ValidatePosto(Elemento el, int index, ValidationResult result)
    {
        if (el.Posto == null)
        {
            result.AddError("route.posto.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        var spots = el.Posto.ListaVagas ?? new List<DadosVaga>();
        var pumps = el.Posto.ListaBombas ?? new List<DadosBomba>();
        var gates = el.Posto.ListaPortoes ?? new List<DadosPortao>();

        // A station needs at least one pump or at least one spot; it does not need both.
        if (pumps.Count == 0 && spots.Count == 0)
        {
            result.AddError("route.posto.no_pumps_or_spots", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (gates.Count == 0)
        {
            result.AddError("route.posto.no_exits", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        // A station marked as refuelling must list at least one pump, even when it has spots.
        if (el.Posto.TemAbastecimento && pumps.Count == 0)
        {
            result.AddError("route.posto.refuel_without_pumps", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        var dupSpots = spots.GroupBy(v => v.Numero)
            .Where(g => g.Skip(1).Any())
            .Select(g => g.Key)
            .ToList();
        if (dupSpots.Count > 0)
        {
            result.AddError("route.posto.duplicate_spots", $"{index + 1}|{string.Join(", ", dupSpots)}");
        }

        var dupPumps = pumps.GroupBy(b => b.Numero)
            .Where(g => g.Skip(1).Any())
            .Select(g => g.Key)
            .ToList();
        if (dupPumps.Count > 0)
        {
            result.AddError("route.posto.duplicate_pumps", $"{index + 1}|{string.Join(", ", dupPumps)}");
        }

        var dupGates = gates.GroupBy(g => g.Nome, StringComparer.Ordinal)
            .Where(g => g.Skip(1).Any())
            .Select(g => g.Key)
            .ToList();
        if (dupGates.Count > 0)
        {
            result.AddError("route.posto.duplicate_gates", $"{index + 1}|{string.Join(", ", dupGates)}");
        }

        // Spots, pumps and gate numbers share one set of numbers. Any number seen a second time is
        // a conflict, including repeats within the same list, so a duplicated spot 3 appears both
        // in duplicate_spots and here.
        var allNumbers = new HashSet<int>();
        var numberConflicts = new HashSet<string>(StringComparer.Ordinal);

        // Spot and pump conflicts are recorded as the bare number, and the string set keeps each
        // one only once.
        foreach (int n in spots.Select(s => s.Numero)) { if (!allNumbers.Add(n)) numberConflicts.Add(n.ToString(CultureInfo.InvariantCulture)); }
        foreach (int n in pumps.Select(p => p.Numero)) { if (!allNumbers.Add(n)) numberConflicts.Add(n.ToString(CultureInfo.InvariantCulture)); }
        foreach (var gate in gates)
        {
            int n = ExtractNumber(gate.Nome);
            // Gates with no digits are skipped because of the -1 guard. A conflicting gate is
            // recorded by its name. Spot 1, pump 1 and gate "Saida 1" give the conflicts "1" and
            // "Saida 1".
            if (n != -1 && !allNumbers.Add(n)) numberConflicts.Add(gate.Nome);
        }

        if (numberConflicts.Count > 0)
        {
            result.AddError("route.posto.number_conflict", $"{index + 1}|{string.Join(", ", numberConflicts)}");
        }

        // All three kinds go into one list, so pumps, spots and gates are also checked for
        // collisions against one another.
        var items = spots.Select(s => ("Spot", s.Numero.ToString(CultureInfo.InvariantCulture), s.PosX, s.PosY))
            .Concat(pumps.Select(p => ("Pump", p.Numero.ToString(CultureInfo.InvariantCulture), p.PosX, p.PosY)))
            .Concat(gates.Select(g => ("Gate", g.Nome, g.PosX, g.PosY)))
            .ToList();

        CheckCollisions(items, index, "Fuel Station", result);
        CheckBounds(items, el.Posto.LarguraM, el.Posto.ComprimentoM, index, "Fuel Station", result);
    }

    /// <summary>
    /// Items are matched by the literal labels the callers build ("Platform", "Spot", "Pump",
    /// "Gate"), compared ordinally. Each item gets at most one error from this method.
    /// </summary>
    private static void CheckBounds(List<(string Type, string Name, double X, double Y)> items, double larguraM, double comprimentoM, int index, string context, ValidationResult result)
    {
        foreach (var item in items)
        {
            // Basic strict bounds check
            if (item.X < 0 || item.X > larguraM || item.Y < 0 || item.Y > comprimentoM)
            {
                // An item outside the inclusive rectangle from 0 to larguraM and from 0 to
                // comprimentoM gets only this error, because the else branches are skipped.
                result.AddError("route.out_of_bounds", $"{index + 1}|{context}|{item.Type} {item.Name}|{item.X:F1}|{item.Y:F1}");
            }
            else if (string.Equals(item.Type, "Platform", StringComparison.Ordinal) ||
                     string.Equals(item.Type, "Spot", StringComparison.Ordinal) ||
                     string.Equals(item.Type, "Pump", StringComparison.Ordinal))
            {
                // Centers for spots and pumps need margin to allow car maneuvering
                if (item.X < MinDistanceMargin || item.X > larguraM - MinDistanceMargin ||
                    item.Y < MinDistanceMargin || item.Y > comprimentoM - MinDistanceMargin)
                {
                    // The center must sit at least 2 from each edge. With a width of 10, X = 9 is
                    // flagged because 9 > 8. With a width below 4, every platform, spot and pump
                    // in bounds fails this check.
                    result.AddError("route.insufficient_maneuver_margin", $"{index + 1}|{context}|{item.Type} {item.Name}");
                }
            }
            else if (string.Equals(item.Type, "Gate", StringComparison.Ordinal) && item.Y > MinDistanceMargin)
            {
                // Gates should be near the front
                result.AddError("route.gate_not_at_front", $"{index + 1}|{context}|{item.Type} {item.Name}");
            }
        }
    }

    /// <summary>
    /// Compares every unordered pair exactly once, because j starts after i, so n items take
    /// n(n-1)/2 distance checks. An item that is too close to several earlier items is reported
    /// once for each of them.
    /// </summary>
    private static void CheckCollisions(List<(string Type, string Name, double X, double Y)> items, int index, string context, ValidationResult result)
    {
        for (int i = 0; i < items.Count; i++)
        {
            for (int j = i + 1; j < items.Count; j++)
            {
                // This is the straight-line distance. Items at (0,0) and (1,1) are about 1.41
                // apart, which is under 2.0 and so flagged.
                double dist = Math.Sqrt(Math.Pow(items[i].X - items[j].X, 2) + Math.Pow(items[i].Y - items[j].Y, 2));
                if (dist < 2.0) // Overlap within 2 meters is too close
                {
                    // Only the later item of the pair, items[j], is named in the detail, together
                    // with its position to one decimal.
                    result.AddError("route.collision", $"{index + 1}|{context}|{items[j].Type} {items[j].Name}|{items[j].X:F1}|{items[j].Y:F1}");
                }
            }
        }
    }

    /// <summary>
    /// The null-conditional chains count missing facility data or missing lists as zero, so this
    /// method returns false rather than throwing.
    /// </summary>
    private static bool HasTerminalSpawn(Elemento el)
    {
        return (el.Terminal?.ListaPlataformas?.Count ?? 0) > 0 || (el.Terminal?.ListaPortoes?.Count ?? 0) > 0;
    }

    private static bool HasGarageSpawn(Elemento el)
    {
        return (el.Garagem?.ListaVagas?.Count ?? 0) > 0 || (el.Garagem?.ListaPortoes?.Count ?? 0) > 0;
    }

    /// <summary>
    /// A fuel station counts as having a spawn if it has any pump, spot or gate.
    /// </summary>
    private static bool HasPostoSpawn(Elemento el)
    {
        return (el.Posto?.ListaBombas?.Count ?? 0) > 0 || (el.Posto?.ListaVagas?.Count ?? 0) > 0 || (el.Posto?.ListaPortoes?.Count ?? 0) > 0;
    }

    /// <summary>
    /// A stop is only checked for the presence of its data. Nothing else is checked, so there is no
    /// early return.
    /// </summary>
    private static void ValidatePonto(Elemento el, int index, ValidationResult result)
    {
        if (el.Ponto == null)
        {
            result.AddError("route.ponto.null", (index + 1).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A speed limit of zero or below is rejected.
    /// </summary>
    private static void ValidateRadar(Elemento el, int index, ValidationResult result)
    {
        if (el.Radar == null)
        {
            result.AddError("route.radar.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (el.Radar.VelocidadeLimite <= 0)
        {
            result.AddError("route.radar.invalid_speed", (index + 1).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A sign whose description is null, empty or only whitespace is rejected.
    /// </summary>
    private static void ValidatePlaca(Elemento el, int index, ValidationResult result)
    {
        if (el.Placa == null)
        {
            result.AddError("route.placa.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (string.IsNullOrWhiteSpace(el.Placa.Descricao))
        {
            result.AddError("route.placa.empty", (index + 1).ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void ValidateQuebraMola(Elemento el, int index, ValidationResult result)
    {
        if (el.QuebraMola == null)
        {
            result.AddError("route.quebramola.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (el.QuebraMola.ComprimentoM <= 0)
        {
            result.AddError("route.quebramola.invalid_length", (index + 1).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A price of zero is allowed; only a negative price is reported.
    /// </summary>
    private static void ValidatePedagio(Elemento el, int index, ValidationResult result)
    {
        if (el.Pedagio == null)
        {
            result.AddError("route.pedagio.null", (index + 1).ToString(CultureInfo.InvariantCulture));
            return;
        }

        if (el.Pedagio.ComprimentoM <= 0)
        {
            result.AddError("route.pedagio.invalid_length", (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (el.Pedagio.Preco < 0)
        {
            result.AddError("route.pedagio.negative_price", (index + 1).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Unlike the other checkers, this one reads a value on the element itself and not a nested
    /// data object. Any TipoSemaforo equal to its type's default value is rejected.
    /// </summary>
    private static void ValidateSemaforo(Elemento el, int index, ValidationResult result)
    {
        if (el.TipoSemaforo == default) // Unknown
        {
            result.AddError("route.semaforo.unknown_type", (index + 1).ToString(CultureInfo.InvariantCulture));
        }
    }
}
