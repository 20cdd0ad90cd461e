/*
 * Shares one snake_case Newtonsoft settings object and uses it to save and load routes. Serialize
 * either writes the Rota directly or first turns it into a JObject and strips default-valued keys,
 * keeping a fixed set of header and element keys. Deserialize and DeserializeHeader read with the
 * same settings, so written and read names match.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using VelviNex.Shared.Models.Routes;

namespace VelviNex.Shared.Serialization;

public static class JsonDefaults
{
  /// <summary>
  /// One static instance is shared by every caller; null properties are left out when writing, and
  /// unknown JSON keys are ignored when reading.
  /// </summary>
  public static readonly JsonSerializerSettings SnakeCase = new()
  {
    ContractResolver = new DefaultContractResolver
    {
      NamingStrategy = new SnakeCaseNamingStrategy()
    },
    NullValueHandling = NullValueHandling.Ignore,
    MissingMemberHandling = MissingMemberHandling.Ignore
  };
}

public static class RouteJsonContract
{
  public static string Serialize(Rota rota, bool compact = true, bool indented = true)
  {
    // With compact set, pruning runs on the JObject before formatting; otherwise every non-null
    // property is written, default values included.
    if (compact)
      return JsonConvert.SerializeObject(CompactForSave(rota), indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, JsonDefaults.SnakeCase);

    return JsonConvert.SerializeObject(rota, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, JsonDefaults.SnakeCase);
  }

  /// <summary>
  /// Input that parses to null, such as the literal null, yields an empty Rota instead of null.
  /// </summary>
  public static Rota Deserialize(string json) =>
    JsonConvert.DeserializeObject<Rota>(json, JsonDefaults.SnakeCase) ?? new Rota();

  private static JObject CompactForSave(Rota rota)
  {
    var serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
      ContractResolver = new DefaultContractResolver
      {
        NamingStrategy = new SnakeCaseNamingStrategy()
      },
      NullValueHandling = NullValueHandling.Ignore
    });

    var jo = JObject.FromObject(rota, serializer);

    // The root keys listed here survive pruning even when empty or zero; matching ignores case.
    PruneDefaults(jo, new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "id_rota",
      "nome_rota",
      "operador",
      "tipo_rota",
      "ponto_inicial",
      "ponto_final",
      "distancia_p0_pf",
      "tmp_estimado",
      "intervalo_min",
      "elementos",
      "veiculos"
    });

    if (jo["elementos"] is JArray els)
    {
      for (int i = 0; i < els.Count; i++)
      {
        if (els[i] is not JObject el)
          continue;

        // Pruning runs before the checks below, and tipo is protected, so those checks can still
        // read it.
        PruneDefaults(el, new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
          "tipo",
          "ordem",
          "distancia_m"
        });

        // The traffic-light type is kept only for intersections and traffic lights, and even there
        // it is dropped when it is 0.
        if (el.TryGetValue("tipo", StringComparison.Ordinal, out var tipoTok) && tipoTok.Type == JTokenType.Integer)
        {
          int tipoVal = tipoTok.Value<int>();
          if (tipoVal != (int)TipoElemento.Cruzamento && tipoVal != (int)TipoElemento.Semaforo)
            el.Remove("tipo_semaforo");
          else if (el.TryGetValue("tipo_semaforo", StringComparison.Ordinal, out var tsTok) && tsTok.Type == JTokenType.Integer && tsTok.Value<int>() == 0)
            el.Remove("tipo_semaforo");
        }

        if (el.TryGetValue("pistas", StringComparison.Ordinal, out var pistasTok) && pistasTok.Type == JTokenType.Integer && pistasTok.Value<int>() == 1)
          el.Remove("pistas");

        if (el.TryGetValue("tipo", StringComparison.Ordinal, out var pedagioTipoTok) && pedagioTipoTok.Type == JTokenType.Integer && pedagioTipoTok.Value<int>() == (int)TipoElemento.Pedagio)
        {
          // For a toll, "lado_cabine" is restored after pruning removed it as 0, so the value 0
          // is still written explicitly.
          if (el["pedagio"] is JObject ped && !ped.ContainsKey("lado_cabine"))
            ped["lado_cabine"] = (int)Lado.Direita;
        }
      }
    }

    return jo;
  }

  /// <summary>Remove chaves nulas, strings vazias, zeros inteiros, floats ~0 e objetos/arrays vazios (exceto raiz).</summary>
  private static void PruneDefaults(JObject obj, HashSet<string> keep)
  {
    // ToList takes a snapshot, because removing from obj while iterating Properties() directly
    // would throw.
    foreach (var prop in obj.Properties().ToList())
    {
      if (keep.Contains(prop.Name))
        continue;

      var val = prop.Value;
      if (val.Type == JTokenType.Null || val.Type == JTokenType.Undefined)
      {
        obj.Remove(prop.Name);
        continue;
      }

      if (val.Type == JTokenType.String && string.IsNullOrWhiteSpace(val.Value<string>()))
      {
        obj.Remove(prop.Name);
        continue;
      }

      if (val.Type == JTokenType.Integer && val.Value<long>() == 0)
      {
        obj.Remove(prop.Name);
        continue;
      }

      // Floats below 1e-7 in magnitude count as zero: 5e-8 is removed, 1e-6 is kept.
      if (val.Type == JTokenType.Float && Math.Abs(val.Value<double>()) < 1e-7)
      {
        obj.Remove(prop.Name);
        continue;
      }

      // Only empty arrays are removed; non-empty arrays are kept as they are, and objects inside
      // them are not pruned here.
      if (val is JArray ja && ja.Count == 0)
      {
        obj.Remove(prop.Name);
        continue;
      }

      if (val is JObject subObj)
      {
        // Nested objects get an empty keep set, so protected names apply only at the caller's
        // level; an object left empty is then removed.
        PruneDefaults(subObj, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        if (!subObj.Properties().Any())
          obj.Remove(prop.Name);
      }
    }
  }

  /// <summary>
  /// Binds the same JSON to RouteHeader; keys it lacks are skipped because MissingMemberHandling is
  /// Ignore, and a null result becomes a new RouteHeader.
  /// </summary>
  public static RouteHeader DeserializeHeader(string json) =>
    JsonConvert.DeserializeObject<RouteHeader>(json, JsonDefaults.SnakeCase) ?? new RouteHeader();
}
