/*
 * Translates between the ContentKind enum and the lowercase type strings the remote API uses.
 * Writing falls back to "vehicles" for unlisted kinds, while reading accepts only the two known
 * strings.
 */
using System;

namespace VelviNex.Shared.Packages;

public static class ContentKindMap
{
    // API usa strings diferentes
    public static string ToApiType(ContentKind kind) =>
        kind switch
        {
            ContentKind.Routes => "routes",
            ContentKind.Vehicles => "vehicles",
            _ => "vehicles"
        };

    public static ContentKind FromApiType(string type)
    {
        if (string.Equals(type, "routes", StringComparison.OrdinalIgnoreCase)) return ContentKind.Routes;
        if (string.Equals(type, "vehicles", StringComparison.OrdinalIgnoreCase)) return ContentKind.Vehicles;
        // A null type also ends here, because string.Equals with null is false.
        throw new ArgumentException("Tipo inválido: " + type, nameof(type));
    }
}
