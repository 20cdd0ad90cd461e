/*
 * Checks a vehicle and gathers every problem as a coded issue instead of stopping at the first
 * one. Validate normalizes the vehicle and adds required-field errors. ValidatePhysicsRanges then
 * range-checks dynamics, drivetrain, energy and motor values through Range, which skips any value
 * of zero or below. VehicleValidationException carries an issue list for callers that throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VelviNex.Shared.Models.Vehicles;
using VelviNex.Shared.Normalization;

namespace VelviNex.Shared.Validation;

public sealed class ValidationIssue
{
    public ValidationIssue(string code, string message)
    {
        Code = code;
        Message = message;
    }

    public string Code { get; }
    public string Message { get; }
}

/// <summary>
/// Every issue counts as an error, so HasErrors is true as soon as one is added, and Errors is the
/// same list typed as read-only.
/// </summary>
public sealed class ValidationResult
{
    public List<ValidationIssue> Issues { get; } = new();

    public bool HasErrors => Issues.Count > 0;

    public IReadOnlyList<ValidationIssue> Errors => Issues;

    public void AddError(string code, string message)
    {
        Issues.Add(new ValidationIssue(code, message));
    }
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch it; the fallback
/// message becomes the exception Message.
/// </summary>
public sealed class VehicleValidationException : InvalidOperationException
{
    public VehicleValidationException(IReadOnlyList<ValidationIssue> issues, string fallbackMessage)
        : base(fallbackMessage)
    {
        Issues = issues;
    }

    public IReadOnlyList<ValidationIssue> Issues { get; }
}

public static class VehicleValidator
{
    public static ValidationResult Validate(Veiculo v)
    {
        var r = new ValidationResult();
        // A null vehicle yields this single issue and skips every other check.
        if (v == null)
        {
            r.AddError("vehicle.null", "Vehicle is null.");
            return r;
        }

        // All later checks read what Normalize returns; the result does not carry that vehicle
        // back to the caller.
        v = VehicleNormalizer.Normalize(v);

        var isElectric = v.Motor.Combustivel == TipoCombustivel.Eletrico;
        var isHybrid = v.Motor.Combustivel == TipoCombustivel.Hibrido;
        // Either the root weight or Dynamics.MassaKg is enough here, but the mass range check
        // later looks only at Dynamics.MassaKg.
        var hasMass = v.PesoKg > 0 || (v.Dynamics?.MassaKg ?? 0) > 0;

        if (string.IsNullOrWhiteSpace(v.Id))
            r.AddError("vehicle.id.required", "Vehicle ID is required.");

        if (string.IsNullOrWhiteSpace(v.Nome))
            r.AddError("vehicle.name.required", "Vehicle name is required.");

        // Checks do not short-circuit: a vehicle lacking Id, Nome and torque gets one issue for
        // each.
        if (!hasMass || v.Motor.TorqueNm <= 0 || v.Motor.PotenciaCv <= 0)
            r.AddError("vehicle.physics.required", "Mass, torque and power are required.");

        if (v.Motor.RpmMax <= 0)
            r.AddError("vehicle.motor.max_rpm.required", "Engine max RPM is required.");

        // A hybrid needs both a battery here and a tank below, since only Eletrico skips the tank
        // check; Hibrido with both capacities at 0 gets both issues.
        if ((isElectric || isHybrid) && v.CapBateriaKWh <= 0)
            r.AddError("vehicle.battery.required", "Battery capacity is required.");

        if (!isElectric && v.CapTanqueL <= 0)
            r.AddError("vehicle.tank.required", "Fuel tank capacity is required.");

        if (isElectric && string.IsNullOrWhiteSpace(v.Sons.ApitoEletrica))
            r.AddError("vehicle.electric.beep_required", "Electric vehicles require ApitoEletrica.");

        if (string.IsNullOrWhiteSpace(v.Sons.Embarque))
            r.AddError("vehicle.boarding.required", "Boarding sound (Embarque) is required.");

        // Range checks run after the required checks whatever their outcome; a value left at 0
        // gets only the required issue, because Range skips it.
        ValidatePhysicsRanges(v, r);
        return r;
    }

    private static void ValidatePhysicsRanges(Veiculo v, ValidationResult r)
    {
        var dyn = v.Dynamics;
        var drv = v.Drivetrain;
        var en = v.Energy;
        var mot = v.Motor;

        Range(r, dyn.MassaKg, 500, 60000, "vehicle.dyn.mass.range", "Mass (kg)");
        Range(r, dyn.RaioRodaM, 0.2, 1.2, "vehicle.dyn.wheel_radius.range", "Wheel radius (m)");
        Range(r, dyn.EntreEixosM, 2, 18, "vehicle.dyn.wheelbase.range", "Wheelbase (m)");
        Range(r, dyn.AreaFrontalM2, 3, 20, "vehicle.dyn.frontal_area.range", "Frontal area (m^2)");
        Range(r, dyn.CoefArrasto, 0.3, 1.2, "vehicle.dyn.drag_coef.range", "Drag coefficient");
        Range(r, dyn.CoefRolagem, 0.005, 0.05, "vehicle.dyn.rolling_coef.range", "Rolling coefficient");
        Range(r, dyn.CoefAderencia, 0.1, 0.9, "vehicle.dyn.grip_coef.range", "Grip coefficient");
        Range(r, dyn.SteeringResponseDegPerSec, 50, 500, "vehicle.dyn.steering_response.range", "Steering response (deg/s)");
        Range(r, dyn.SteeringYawGain, 0.5, 3, "vehicle.dyn.yaw_gain.range", "Steering yaw gain");
        Range(r, dyn.ComfortAccelLimitMs2, 0.5, 6, "vehicle.dyn.comfort_accel.range", "Comfort acceleration (m/s^2)");
        Range(r, dyn.ServiceBrakeDecelG, 0.2, 0.9, "vehicle.dyn.brake_decel.range", "Service brake deceleration (g)");
        Range(r, dyn.CreepTorqueFactor, 0.01, 0.15, "vehicle.dyn.creep_torque.range", "Creep torque factor");
        Range(r, dyn.RetarderMaxFactor, 0.1, 0.9, "vehicle.dyn.retarder_max.range", "Retarder max factor");

        Range(r, drv.FinalDriveRatio, 1, 12, "vehicle.drv.final_ratio.range", "Final drive ratio");
        Range(r, drv.TransmissionEfficiency, 0.5, 1.0, "vehicle.drv.transmission_efficiency.range", "Transmission efficiency");
        Range(r, drv.ElectricFixedRatio, 1, 15, "vehicle.drv.electric_fixed_ratio.range", "Electric fixed ratio");
        Range(r, drv.CvtRatioMin, 0.3, 2.0, "vehicle.drv.cvt_min.range", "CVT min ratio");
        Range(r, drv.CvtRatioMax, 2.0, 12, "vehicle.drv.cvt_max.range", "CVT max ratio");
        Range(r, drv.ReverseRatio, 1, 20, "vehicle.drv.reverse_ratio.range", "Reverse ratio");
        Range(r, drv.FirstGearRatio, 1, 20, "vehicle.drv.first_gear_ratio.range", "First gear ratio");
        Range(r, drv.TopGearRatio, 0.4, 2, "vehicle.drv.top_gear_ratio.range", "Top gear ratio");
        Range(r, drv.IdleTorqueFactor, 0.3, 1, "vehicle.drv.idle_torque.range", "Idle torque factor");
        Range(r, drv.HighRpmMinTorqueFactor, 0.05, 0.5, "vehicle.drv.high_rpm_torque.range", "High RPM min torque factor");

        // Pair checks run only when both values are positive. Example: CvtRatioMin 2.0 and
        // CvtRatioMax 2.0 pass their own ranges, which both include 2.0, but fail here because min
        // is not below max.
        if (drv.CvtRatioMin > 0 && drv.CvtRatioMax > 0 && drv.CvtRatioMin >= drv.CvtRatioMax)
            r.AddError("vehicle.drv.cvt_min_max", "CVT min ratio must be less than CVT max ratio.");
        // The first and top gear ranges overlap between 1 and 2, so values such as 1.5 and 1.5
        // pass Range and are caught only here.
        if (drv.FirstGearRatio > 0 && drv.TopGearRatio > 0 && drv.FirstGearRatio <= drv.TopGearRatio)
            r.AddError("vehicle.drv.first_top", "First gear ratio must be greater than top gear ratio.");

        // Energy ranges run for every fuel type, so a positive fuel factor on an electric vehicle
        // is still checked.
        Range(r, en.ElectricDriveEfficiency, 0.5, 1.0, "vehicle.energy.electric_drive_eff.range", "Electric drive efficiency");
        Range(r, en.ElectricRegenEfficiency, 0.3, 1.0, "vehicle.energy.electric_regen_eff.range", "Electric regen efficiency");
        Range(r, en.ElectricStandbyKw, 0.1, 50, "vehicle.energy.electric_standby.range", "Electric standby (kW)");
        Range(r, en.FuelBaseConsumptionLh, 0.5, 30, "vehicle.energy.fuel_base.range", "Fuel base consumption (L/h)");
        Range(r, en.FuelThrottleFactor, 1, 80, "vehicle.energy.fuel_throttle.range", "Fuel throttle factor");
        Range(r, en.FuelRpmFactor, 0.5, 30, "vehicle.energy.fuel_rpm.range", "Fuel RPM factor");
        Range(r, en.FuelLoadFactor, 0.5, 30, "vehicle.energy.fuel_load.range", "Fuel load factor");
        Range(r, en.HybridFuelFactor, 0.2, 1.0, "vehicle.energy.hybrid_fuel.range", "Hybrid fuel factor");

        // PotenciaCv 30 passes the required check in Validate, which only needs a positive value,
        // but fails here against the 50 minimum.
        Range(r, mot.PotenciaCv, 50, 3000, "vehicle.motor.power.range", "Engine power (CV)");
        Range(r, mot.VelocidadeMaxKmh, 20, 300, "vehicle.motor.max_speed.range", "Max speed (km/h)");
        Range(r, mot.TorqueNm, 100, 10000, "vehicle.motor.torque.range", "Engine torque (Nm)");
        Range(r, mot.MarchaLentaRpm, 300, 3000, "vehicle.motor.idle_rpm.range", "Idle RPM");
        Range(r, mot.RpmMax, 1500, 15000, "vehicle.motor.max_rpm.range", "Max RPM");
        Range(r, mot.FaixaTorqueRpmMin, 500, 10000, "vehicle.motor.torque_min_rpm.range", "Min torque RPM");
        Range(r, mot.FaixaTorqueRpmMax, 500, 10000, "vehicle.motor.torque_max_rpm.range", "Max torque RPM");

        if (mot.FaixaTorqueRpmMin > 0 && mot.FaixaTorqueRpmMax > 0 && mot.FaixaTorqueRpmMin >= mot.FaixaTorqueRpmMax)
            r.AddError("vehicle.motor.torque_rpm_range", "Min torque RPM must be less than max torque RPM.");
    }

    private static void Range(ValidationResult r, double value, double min, double max, string code, string label)
    {
        // Zero or negative values are never reported here; which fields must be set is decided in
        // Validate. Bounds are inclusive, so for 0.2 to 1.2 a value of 0.2 passes and 1.5 fails.
        if (value <= 0) return;
        // Invariant culture keeps the bounds formatted with a dot, e.g. "Wheel radius (m) must be
        // between 0.2 and 1.2." under any machine culture.
        if (value < min || value > max)
            r.AddError(code, $"{label} must be between {min.ToString(CultureInfo.InvariantCulture)} and {max.ToString(CultureInfo.InvariantCulture)}.");
    }
}
