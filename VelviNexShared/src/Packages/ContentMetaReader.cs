/*
 * Turns server JSON items into ContentMeta objects and parses their update times. FromServerItems
 * walks the array, hands each object to FromServerJson and keeps only items with a usable file
 * name. FromServerJson tries several key spellings per field, matched case-insensitively, and
 * takes the first one present. TryParseUpdatedAt goes through TryParseIsoUtc so that timestamps
 * compare as instants rather than as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace VelviNex.Shared.Packages;

/// <summary>Lê o contrato comum de itens de conteúdo (padrão operacional, com aliases explícitos).</summary>
public static class ContentMetaReader
{
    /// <param name="allowLegacyAliases">Quando true, aceita o par alternativo <c>name</c>/<c>file</c> caso <c>filename</c> esteja ausente (fluxos que ainda dependem disso).</param>
    public static ContentMeta FromServerJson(JObject obj, bool allowLegacyAliases = false)
    {
        // A null object yields an empty item, and its blank Filename makes FromServerItems drop
        // it.
        if (obj == null)
        {
            return new ContentMeta();
        }

        string? filenameRaw = obj.GetValue("filename", StringComparison.OrdinalIgnoreCase)?.ToString();
        filenameRaw ??= obj.GetValue("fileName", StringComparison.OrdinalIgnoreCase)?.ToString();

        // Legacy names are consulted only when no filename key gave a non-blank value; "name" wins
        // over "file" whenever it is present, even if it is empty.
        if (allowLegacyAliases && string.IsNullOrWhiteSpace(filenameRaw))
        {
            filenameRaw = obj.GetValue("name", StringComparison.OrdinalIgnoreCase)?.ToString()
                          ?? obj.GetValue("file", StringComparison.OrdinalIgnoreCase)?.ToString();
        }

        long? size = null;
        var sizeTxt = obj.GetValue("size", StringComparison.OrdinalIgnoreCase)?.ToString();
        // Only whole numbers in invariant format are accepted, so "1024" gives 1024 while "12.5",
        // "1,024" or a missing key leaves Size null.
        if (!string.IsNullOrWhiteSpace(sizeTxt)
            && long.TryParse(sizeTxt, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSz))
        {
            size = parsedSz;
        }

        // Path.GetFileName drops any directory part, so "../packs/a.zip" becomes "a.zip"; for
        // every other field the first key found wins.
        return new ContentMeta
        {
            Id = obj.GetValue("id", StringComparison.OrdinalIgnoreCase)?.ToString() ?? "",
            Filename = Path.GetFileName((filenameRaw ?? "").Trim()),
            VersaoHash = obj.GetValue("versao_hash", StringComparison.OrdinalIgnoreCase)?.ToString()
                          ?? obj.GetValue("versaoHash", StringComparison.OrdinalIgnoreCase)?.ToString(),
            UltimaAtualizacao = obj.GetValue("ultima_atualizacao", StringComparison.OrdinalIgnoreCase)?.ToString()
                                ?? obj.GetValue("updated_at", StringComparison.OrdinalIgnoreCase)?.ToString()
                                ?? obj.GetValue("updatedAt", StringComparison.OrdinalIgnoreCase)?.ToString(),
            Sha256Zip = obj.GetValue("sha256_zip", StringComparison.OrdinalIgnoreCase)?.ToString()
                         ?? obj.GetValue("sha256Zip", StringComparison.OrdinalIgnoreCase)?.ToString(),
            Size = size
        };
    }

    public static List<ContentMeta> FromServerItems(object? itemsObj, bool allowLegacyAliases = false)
    {
        var list = new List<ContentMeta>();
        if (itemsObj == null)
        {
            return list;
        }

        // Anything that is not already a JArray is converted with JArray.FromObject.
        var jarr = itemsObj as JArray ?? JArray.FromObject(itemsObj);
        foreach (var it in jarr)
        {
            // Elements that are not objects are skipped, so [{"filename":"a.zip"}, 5, {"id":"x"}]
            // yields one item.
            if (it is JObject jo)
            {
                var meta = FromServerJson(jo, allowLegacyAliases);
                if (!string.IsNullOrWhiteSpace(meta.Filename))
                {
                    list.Add(meta);
                }
            }
        }

        return list;
    }

    /// <summary>META.UltimaAtualizacao como instante comparável (ordenação alfabética ISO falha para UTC com sufixo Z). Inválido → null.</summary>
    public static DateTimeOffset? TryParseUpdatedAt(ContentMeta meta)
    {
        if (meta == null || string.IsNullOrWhiteSpace(meta.UltimaAtualizacao))
        {
            return null;
        }

        return TryParseIsoUtc(meta.UltimaAtualizacao);
    }

    /// <summary>Interpreta datas ISO-8601 (UTC com Z ou offset) como instante universal; null se ilegível.</summary>
    public static DateTimeOffset? TryParseIsoUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // AssumeUniversal treats text without an offset as UTC and AdjustToUniversal converts any
        // offset, so 10:00+02:00 comes back as 08:00 with a zero offset.
        if (DateTimeOffset.TryParse(
                value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto))
        {
            return dto;
        }

        return null;
    }
}
