/*
 * Writes and reads vehicles with Newtonsoft without passing any settings object, unlike the
 * snake_case route contract; both directions run VehicleNormalizer.Normalize.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelviNex.Shared.Compatibility;
using VelviNex.Shared.Models.Vehicles;
using VelviNex.Shared.Normalization;

namespace VelviNex.Shared.Serialization;

public static class VehicleJsonContract
{
    public static string Serialize(Veiculo vehicle, bool indented = true)
    {
        vehicle = VehicleNormalizer.Normalize(vehicle);
        return JsonConvert.SerializeObject(vehicle, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
    }

    public static Veiculo Deserialize(string json)
    {
        // The parsed root is kept so that VehicleLegacyAliases.Apply can read alias keys from it
        // after binding and before normalization.
        var root = JObject.Parse(json);
        var vehicle = root.ToObject<Veiculo>() ?? new Veiculo();
        VehicleLegacyAliases.Apply(root, vehicle);
        return VehicleNormalizer.Normalize(vehicle);
    }
}
