/*
 * Holds electric and fuel consumption factors as doubles defaulting to 0; VehicleValidator
 * range-checks every positive value regardless of Combustivel.
 */
namespace VelviNex.Shared.Models.Vehicles;

public class VehicleEnergy
{
    public double ElectricDriveEfficiency { get; set; }
    public double ElectricRegenEfficiency { get; set; }
    public double ElectricStandbyKw { get; set; }
    public double FuelBaseConsumptionLh { get; set; }
    public double FuelThrottleFactor { get; set; }
    public double FuelRpmFactor { get; set; }
    public double FuelLoadFactor { get; set; }
    public double HybridFuelFactor { get; set; }
}
