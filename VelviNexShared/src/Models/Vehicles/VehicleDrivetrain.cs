/*
 * Holds ratio and torque-factor doubles, all 0 by default; VehicleValidator range-checks each one
 * only when positive, and also requires FirstGearRatio above TopGearRatio and CvtRatioMin below
 * CvtRatioMax.
 */
namespace VelviNex.Shared.Models.Vehicles;

public class VehicleDrivetrain
{
    public double FinalDriveRatio { get; set; }
    public double TransmissionEfficiency { get; set; }
    public double ElectricFixedRatio { get; set; }
    public double CvtRatioMin { get; set; }
    public double CvtRatioMax { get; set; }
    public double ReverseRatio { get; set; }
    public double FirstGearRatio { get; set; }
    public double TopGearRatio { get; set; }
    public double IdleTorqueFactor { get; set; }
    public double HighRpmMinTorqueFactor { get; set; }
}
