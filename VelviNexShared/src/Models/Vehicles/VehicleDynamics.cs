/*
 * Holds mass, size, drag, rolling, grip, steering, comfort and braking figures as doubles
 * defaulting to 0; VehicleValidator range-checks each positive value, and a positive MassaKg or
 * Veiculo.PesoKg satisfies the mass requirement.
 */
namespace VelviNex.Shared.Models.Vehicles;

public class VehicleDynamics
{
    public double MassaKg { get; set; }
    public double RaioRodaM { get; set; }
    public double EntreEixosM { get; set; }
    public double AreaFrontalM2 { get; set; }

    public double CoefArrasto { get; set; }
    public double CoefRolagem { get; set; }
    public double CoefAderencia { get; set; }
    public double SteeringResponseDegPerSec { get; set; }
    public double SteeringYawGain { get; set; }
    public double ComfortAccelLimitMs2 { get; set; }
    public double ServiceBrakeDecelG { get; set; }
    public double CreepTorqueFactor { get; set; }
    public double RetarderMaxFactor { get; set; }
}
