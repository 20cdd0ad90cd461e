/*
 * Maps the snake_case keys of meta.json; the installer reads only Id from it before extraction.
 */
using Newtonsoft.Json;

namespace VelviNex.Shared.Packages;

internal sealed class PackageMetaContract
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("ultima_atualizacao")]
    public string? UltimaAtualizacao { get; set; }

    [JsonProperty("versao_hash")]
    public string? VersaoHash { get; set; }
}
