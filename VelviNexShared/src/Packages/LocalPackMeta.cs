using Newtonsoft.Json;

namespace VelviNex.Shared.Packages;

/// <summary>Contrato do <c>meta.json</c> local de um pacote (Id + datas).</summary>
public sealed class LocalPackMeta
{
    /// <summary>
    /// The JSON names are fixed, so renaming these properties leaves the meta.json format
    /// unchanged.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = "";

    [JsonProperty("versao_hash")]
    public string? VersaoHash { get; set; }

    [JsonProperty("ultima_atualizacao")]
    public string? UltimaAtualizacao { get; set; }
}
