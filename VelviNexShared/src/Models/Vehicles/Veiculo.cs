/*
 * Describes one vehicle through identity and size fields plus nested Motor, Dynamics, Drivetrain,
 * Energy and Sons objects. Each nested object is created on construction, so it is non-null until
 * something assigns null. Autonomia is computed from capacity and consumption on every read, and
 * unknown JSON root keys collect in LegacyJsonExtras.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelviNex.Shared.Models.Vehicles;

public class Veiculo
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Fabricante { get; set; } = "";
    public int Ano { get; set; }
    public TipoVeiculo Tipo { get; set; }
    public ModoGuia Guia { get; set; }
    public TipoCambio Cambio { get; set; }
    public int QtdMarchas { get; set; }
    public double ComprimentoM { get; set; }
    public double ComprimentoVagao2M { get; set; }
    public double ComprimentoVagao3M { get; set; }
    public int AlturaMm { get; set; }
    public int LarguraMm { get; set; }
    public int PesoKg { get; set; }
    public int CapTanqueL { get; set; }
    public int CapBateriaKWh { get; set; }
    public int Portas { get; set; }
    public int Capacidade { get; set; }
    public int CapacidadeSentados { get; set; }
    public int CapacidadeEmPe { get; set; }
    public int QtdEixos { get; set; }
    public bool DoisAndares { get; set; }
    public bool TemPortaCabine { get; set; }
    public bool TemElevador { get; set; }
    public bool TemRampa { get; set; }

    /// <summary>
    /// Only Eletrico uses the battery; every other fuel type, Hibrido included, uses the tank and
    /// TConsumo. Example: Hibrido with CapTanqueL 300 and TConsumo 3 gives 900 regardless of
    /// CapBateriaKWh.
    /// </summary>
    public double Autonomia
    {
        get
        {
            if (Motor.Combustivel == TipoCombustivel.Eletrico)
            {
                // The !(x > 0) form also returns 0 when the consumption is NaN, not only when it
                // is zero or negative.
                if (CapBateriaKWh <= 0 || !(Motor.TConsumoKmkWh > 0))
                    return 0;
                // 80 kWh × 1.5 km/kWh = 120 km
                return CapBateriaKWh * Motor.TConsumoKmkWh;
            }
            else
            {
                if (CapTanqueL <= 0 || !(Motor.TConsumo > 0))
                    return 0;
                // 800 L × 4.2 km/L = 3360 km
                return CapTanqueL * Motor.TConsumo;
            }
        }
    }

    public Motor Motor { get; set; } = new();
    public VehicleDynamics Dynamics { get; set; } = new();
    public VehicleDrivetrain Drivetrain { get; set; } = new();
    public VehicleEnergy Energy { get; set; } = new();

    public Sons Sons { get; set; } = new();

    /// <summary>Extra root keys when the deserialized file uses aliases incompatible with a direct mapping.</summary>
    [JsonExtensionData]
    internal IDictionary<string, JToken> LegacyJsonExtras { get; set; }
}
