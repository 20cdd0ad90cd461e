/*
 * Copies ignition-key sound names from raw vehicle JSON onto Veiculo.Sons, accepting "Sons" or
 * "sons" and both a current and an older property name for each sound.
 */
using Newtonsoft.Json.Linq;
using VelviNex.Shared.Models.Vehicles;
using System;

namespace VelviNex.Shared.Compatibility;

public static class VehicleLegacyAliases
{
    public static void Apply(JObject root, Veiculo veh)
    {
        // Sons is created even when the JSON has no sound object.
        veh.Sons ??= new();

        var sonsTok = (root["Sons"] ?? root["sons"]) as JObject;
        if (sonsTok is null) return;

        // Names match case-insensitively, and the first non-blank match wins; a blank result
        // leaves the existing value unchanged.
        var on = GetStringCaseInsensitive(sonsTok, "ChaveIgnicaoLigada", "IgnicaoLigada");
        var off = GetStringCaseInsensitive(sonsTok, "ChaveIgnicaoDesligada", "IgnicaoDesligada");

        if (!string.IsNullOrWhiteSpace(on))
            veh.Sons.ChaveIgnicaoLigada = on;

        if (!string.IsNullOrWhiteSpace(off))
            veh.Sons.ChaveIgnicaoDesligada = off;
    }

    private static string? GetStringCaseInsensitive(JObject sons, params string[] keys)
    {
        foreach (var key in keys)
        {
            foreach (var p in sons.Properties())
            {
                if (!string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))
                    continue;

                var s = p.Value?.ToString();
                if (!string.IsNullOrWhiteSpace(s))
                    return s;
            }
        }

        return null;
    }
}
