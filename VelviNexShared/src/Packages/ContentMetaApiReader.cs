using System.Collections.Generic;

namespace VelviNex.Shared.Packages;

/// <summary>Interpreta a forma JSON devolvida pelo serviço remoto (campo <c>success</c>).</summary>
public static class ContentMetaApiReader
{
    /// <param name="json">Objeto raiz da resposta (ex.: JSON.parse do cliente).</param>
    /// <param name="invalidMessage">Mensagem quando <c>success</c> é inválido ou a resposta está malformada.</param>
    public static ContentMetaApiResult FromDictionary(Dictionary<string, object> json, string invalidMessage, bool allowLegacyAliases = false)
    {
        // A null root or a missing "success" field is a failure carrying invalidMessage.
        if (json == null || !json.TryGetValue("success", out var successValue))
        {
            return new ContentMetaApiResult(false, invalidMessage, new List<ContentMeta>());
        }

        // "success" may come as a bool or as text. Only text that parses as true, in any case,
        // counts; anything else is failure.
        var success = successValue is bool ok ? ok : (bool.TryParse(successValue?.ToString() ?? "", out var isTrue) && isTrue);
        if (!success)
        {
            // The server's own message wins. invalidMessage is used only when "message" is absent
            // or null.
            var msg = json.TryGetValue("message", out var m) ? m?.ToString() ?? invalidMessage : invalidMessage;
            return new ContentMetaApiResult(false, msg, new List<ContentMeta>());
        }

        // Success without items, or with null items, is an empty list, not a failure.
        if (!json.TryGetValue("items", out var raw) || raw == null)
        {
            return new ContentMetaApiResult(true, "", new List<ContentMeta>());
        }

        var parsed = ContentMetaReader.FromServerItems(raw, allowLegacyAliases);
        return new ContentMetaApiResult(true, "", parsed);
    }
}

/// <summary>Resultado do catálogo remoto já sem decisões HTTP/JSON/IPC — apenas sucesso, mensagem e lista canónica.</summary>
public sealed class ContentMetaApiResult
{
    public ContentMetaApiResult(bool success, string message, List<ContentMeta> items)
    {
        Success = success;
        Message = message ?? "";
        Items = items ?? new List<ContentMeta>();
    }

    public bool Success { get; }

    public string Message { get; }

    public List<ContentMeta> Items { get; }
}
