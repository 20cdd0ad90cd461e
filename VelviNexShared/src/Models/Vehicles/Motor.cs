/*
 * Carries one engine's power, speed, consumption, torque and RPM figures; VehicleValidator
 * range-checks them, and Veiculo.Autonomia multiplies TConsumo or TConsumoKmkWh by the tank or
 * battery size.
 */
namespace VelviNex.Shared.Models.Vehicles;

public class Motor
{
    public PosicaoMotor Posicao { get; set; }
    public int PotenciaCv { get; set; }
    public TipoCombustivel Combustivel { get; set; }
    public int VelocidadeMaxKmh { get; set; }

    /// <summary>Combustion km/L.</summary>
    public double TConsumo { get; set; }

    /// <summary>Electric km/kWh.</summary>
    public double TConsumoKmkWh { get; set; }
    public int TorqueNm { get; set; }
    public int MarchaLentaRpm { get; set; }
    public int RpmMax { get; set; }
    public int FaixaTorqueRpmMin { get; set; }
    public int FaixaTorqueRpmMax { get; set; }

    /// <summary>
    /// Reads and writes TorqueNm, so both names share one value.
    /// </summary>
    [Obsolete("Use TorqueNm")]
    public int Torque
    {
        get => TorqueNm;
        set => TorqueNm = value;
    }
}
