/*
 * Loads and saves vehicle definitions kept as encrypted JSON. Load decrypts through CryptoBridge
 * in Vehicles mode, deserializes, normalizes and optionally validates. Save normalizes and
 * validates first, and encrypts only when validation passes.
 */
using System;
using System.Linq;

using VelviNex.Shared.Compatibility;
using VelviNex.Shared.Crypto;
using VelviNex.Shared.Models.Vehicles;
using VelviNex.Shared.Normalization;
using VelviNex.Shared.Serialization;
using VelviNex.Shared.Validation;

namespace VelviNex.Shared.Content;

public static class VehicleContentService
{
    public static Veiculo Load(string velPath, bool validate = false)
    {
        if (string.IsNullOrWhiteSpace(velPath))
            throw new ArgumentException("Invalid vehicle path.", nameof(velPath));

        if (!File.Exists(velPath))
            throw new FileNotFoundException("Vehicle file not found.", velPath);

        // A read error, bad header, wrong mode or failed tag check all end up as this one
        // exception.
        if (!CryptoBridge.TryReadUtf8(CryptoMode.Vehicles, velPath, out var json))
            throw new InvalidOperationException("Failed to decrypt vehicle file.");

        var veh = VehicleJsonContract.Deserialize(json);
        veh = VehicleNormalizer.Normalize(veh);

        if (validate)
        {
            ValidationResult res = VehicleValidator.Validate(veh);
            if (res.HasErrors)
            {
                // Two errors give, for example, "A1[first] | B2[second]".
                var joined = string.Join(" | ", res.Errors.Select(e => e.Code + "[" + e.Message + "]"));
                throw new VehicleValidationException(res.Errors, joined);
            }
        }

        return veh;
    }

    public static ValidationResult Save(string velPath, Veiculo vehicle)
    {
        vehicle = VehicleNormalizer.Normalize(vehicle);

        var res = VehicleValidator.Validate(vehicle);
        // Validation errors are returned to the caller rather than thrown, and nothing is written.
        if (res.HasErrors)
            return res;

        var json = VehicleJsonContract.Serialize(vehicle, indented: true);
        if (!CryptoBridge.EncryptUtf8(CryptoMode.Vehicles, json, velPath))
            throw new InvalidOperationException("Failed to encrypt vehicle file.");

        return res;
    }
}
