/*
 * Moves Rota objects between memory and encrypted route files. Load decrypts the file through
 * CryptoBridge, deserializes the text with RouteJsonContract, normalizes it using the file path,
 * and can validate it. Save normalizes and validates first, and encrypts only when validation
 * finds no errors. LoadHeader decrypts the same way but parses only the header, with no
 * normalization or validation. Load signals every failure by exception, Save returns validation
 * errors but throws on encryption failure, and LoadHeader returns null for a bad path, a missing
 * file or a failed decrypt.
 */
using System;
using System.IO;
using System.Linq;
using VelviNex.Shared.Crypto;
using VelviNex.Shared.Models.Routes;
using VelviNex.Shared.Normalization;
using VelviNex.Shared.Serialization;
using VelviNex.Shared.Validation;

namespace VelviNex.Shared.Content
{
    /// <summary>
    /// Unified service to load/save route files through shared C# pipeline.
    /// </summary>
    public static class RouteContentService
    {
        /// <summary>
        /// Load route from encrypted .rou.
        /// </summary>
        public static Rota Load(string rouPath, bool validate = true)
        {
            if (string.IsNullOrWhiteSpace(rouPath))
                throw new ArgumentException("Invalid route path.", nameof(rouPath));
            if (!File.Exists(rouPath))
                throw new FileNotFoundException("Route file not found.", rouPath);

            // TryReadUtf8 reports failure as false; turning that into an exception stops the load
            // before any text is parsed.
            if (!CryptoBridge.TryReadUtf8(CryptoMode.Routes, rouPath, out string plain))
                throw new InvalidOperationException("Failed to decrypt route file.");

            Rota rota = RouteJsonContract.Deserialize(plain);
            // The path lets the normalizer fill an empty IdRota from the file name, so "x/abc.rou"
            // gives "abc".
            rota = RouteNormalizer.Normalize(rota, rouPath);

            if (validate)
            {
                var result = RouteValidator.Validate(rota);
                if (result.HasErrors)
                {
                    // Two errors with codes E1 and E2 and messages m and n become "E1[m] | E2[n]".
                    var detail = string.Join(" | ", result.Errors.Select(e => $"{e.Code}[{e.Message}]"));
                    throw new RouteValidationException(result.Errors, detail);
                }
            }

            return rota;
        }

        /// <summary>
        /// Save route to encrypted .rou.
        /// </summary>
        public static ValidationResult Save(string rouPath, Rota rota, bool compact = true)
        {
            // Normalize changes the caller's object in place, including reordering Elementos, even
            // when validation then fails and nothing is written.
            rota = RouteNormalizer.Normalize(rota, rouPath);
            ValidationResult validation = RouteValidator.Validate(rota);
            // Errors are returned, not thrown, so the caller must check HasErrors to know the file
            // was not written.
            if (validation.HasErrors)
                return validation;

            // compact is passed straight through to the serializer.
            string plain = RouteJsonContract.Serialize(rota, compact, true);
            if (!CryptoBridge.EncryptUtf8(CryptoMode.Routes, plain, rouPath))
                throw new InvalidOperationException("Failed to encrypt route file.");

            return validation;
        }

        /// <summary>
        /// Load just the lightweight header information from a route file (.rou) without parsing elements.
        /// </summary>
        public static RouteHeader? LoadHeader(string rouPath)
        {
            // A blank path or a missing file gives null instead of an exception, unlike Load.
            if (string.IsNullOrWhiteSpace(rouPath) || !File.Exists(rouPath))
                return null;

            if (!CryptoBridge.TryReadUtf8(CryptoMode.Routes, rouPath, out string plain))
                return null;

            return RouteJsonContract.DeserializeHeader(plain);
        }
    }
}
