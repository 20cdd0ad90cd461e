/*
 * Data holder for one remote catalog item, filled by ContentMetaReader; Id and Filename default to
 * empty, and the other fields stay null when absent.
 */
namespace VelviNex.Shared.Packages;

/// <summary>Item de conteúdo descrito pelo catálogo remoto.</summary>
public sealed class ContentMeta
{
    public string Id { get; set; } = "";

    public string Filename { get; set; } = "";

    public string? VersaoHash { get; set; }

    public string? UltimaAtualizacao { get; set; }

    public string? Sha256Zip { get; set; }

    public long? Size { get; set; }
}
