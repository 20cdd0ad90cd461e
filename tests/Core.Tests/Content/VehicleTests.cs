/*
 * Checks the vehicle content pipeline end to end: saving and loading encrypted vehicle files,
 * reading older key names on load, the normalizer's rules for fuel, guidance, body and
 * transmission, and the validator's error codes. Every case starts from the Valid() baseline,
 * which the validator accepts, and changes only a few fields, so each expected result isolates one
 * rule. Codes() turns a validation result into its ordered list of codes, so tests can compare
 * exact sequences. Files go into a temporary folder made per class instance, and xUnit builds a
 * new instance for each test, so tests never share files.
 */
using VelviNex.Shared.Content;
using VelviNex.Shared.Crypto;
using VelviNex.Shared.Models.Vehicles;
using VelviNex.Shared.Normalization;
using VelviNex.Shared.Validation;
using Xunit;

namespace Core.Tests.Content;

public class VehicleTests
{
    /// <summary>
    /// Created once per instance and never deleted here; each test that writes files gets a fresh
    /// folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("vehicles").FullName;

    /// <summary>
    /// Baseline diesel bus with a manual six-speed box, a 300 L tank, engine figures, and boarding
    /// and gear-shift sounds; the validator reports no codes for it.
    /// </summary>
    private static Veiculo Valid() => new()
    {
        Id = "bus1",
        Nome = "Urbano 1",
        Tipo = TipoVeiculo.Urbano,
        Cambio = TipoCambio.Manual,
        QtdMarchas = 6,
        PesoKg = 12000,
        CapTanqueL = 300,
        Motor = new Motor { Combustivel = TipoCombustivel.Diesel, PotenciaCv = 250, TorqueNm = 900, RpmMax = 2500, TConsumo = 2.5 },
        Sons = new Sons { Embarque = "embarque.wav", PassarMarcha = "marcha.wav" }
    };

    /// <summary>
    /// Keeps the validator's order, so array assertions fail if rules start reporting in a
    /// different sequence.
    /// </summary>
    private static string[] Codes(Veiculo v) => VehicleValidator.Validate(v).Errors.Select(e => e.Code).ToArray();

    [Fact]
    public void Save_writes_only_a_valid_vehicle_and_Load_reads_it_back()
    {
        var path = Path.Combine(_dir, "bus1.vel");
        var invalid = Valid();
        // Only the empty name is wrong, so exactly one code is expected.
        invalid.Nome = "";
        Assert.Equal(new[] { "vehicle.name.required" }, VehicleContentService.Save(path, invalid).Errors.Select(e => e.Code));
        // A refused save leaves no file behind, so validation happens before anything is written.
        Assert.False(File.Exists(path));

        Assert.False(VehicleContentService.Save(path, Valid()).HasErrors);
        // A successful save produces an encrypted file, not plain JSON.
        Assert.True(CryptoBridge.IsEncryptedFile(path));
        var loaded = VehicleContentService.Load(path, validate: true);
        // Autonomia comes back as 750, matching tank 300 L × TConsumo 2.5; the trolley case below
        // likewise gives 100 × 1.5 = 150.
        Assert.Equal(("Urbano 1", 900, 750d), (loaded.Nome, loaded.Motor.TorqueNm, loaded.Autonomia));
    }

    [Fact]
    public void Load_applies_legacy_root_and_ignition_keys_and_validates_when_asked()
    {
        var path = Path.Combine(_dir, "old.vel");
        // The JSON mixes current and older key names: lower-case peso, altura, largura and
        // cap_tanque, a sons block with ignition keys in mixed case, and a height given as a
        // string. Both largura (2500) and LarguraMm (2600) appear, and the expected 2600 shows
        // that the current key wins over the older one.
        var json = """
            { "Id": "old", "Nome": "Antigo", "peso": 11000.7, "altura": "3200", "largura": 2500, "cap_tanque": 275, "LarguraMm": 2600,
              "Motor": { "PotenciaCv": 200, "TorqueNm": 800, "RpmMax": 2400 },
              "sons": { "IgnicaoLigada": "on.wav", "ignicaodesligada": "off.wav", "Embarque": "e.wav" } }
            """;
        // Encrypting raw JSON with the vehicle mode bypasses Save, so Load meets a file that the
        // normalizer and validator never saw.
        Assert.True(CryptoBridge.EncryptUtf8(CryptoMode.Vehicles, json, path));

        var v = VehicleContentService.Load(path, validate: true);
        // 11000.7 becomes 11000, so the fraction is truncated rather than rounded, and the string
        // "3200" is parsed to a number.
        Assert.Equal((11000, 3200, 2600, 275), (v.PesoKg, v.AlturaMm, v.LarguraMm, v.CapTanqueL));
        Assert.Equal(("on.wav", "off.wav"), (v.Sons.ChaveIgnicaoLigada, v.Sons.ChaveIgnicaoDesligada));

        // Overwrites the same path with a vehicle that has only an id and a name.
        Assert.True(CryptoBridge.EncryptUtf8(CryptoMode.Vehicles, """{ "Id": "x", "Nome": "X" }""", path));
        var ex = Assert.Throws<VehicleValidationException>(() => VehicleContentService.Load(path, validate: true));
        // The exception message carries each code followed by its text in square brackets.
        Assert.Contains("vehicle.physics.required[Mass, torque and power are required.]", ex.Message);
        // Without validate, the incomplete file still loads, so validation on load is opt-in.
        Assert.Equal("X", VehicleContentService.Load(path).Nome);
        var routeFile = Path.Combine(_dir, "route.vel");
        CryptoBridge.EncryptUtf8(CryptoMode.Routes, "{}", routeFile);
        // A file encrypted for routes is refused by the vehicle loader even without validation, so
        // the encryption mode is checked on its own.
        Assert.Throws<InvalidOperationException>(() => VehicleContentService.Load(routeFile));
    }

    [Fact]
    public void Normalizer_applies_powertrain_body_and_transmission_rules()
    {
        var trolley = Valid();
        // Overhead-wire guidance forces the trolleybus profile over the diesel, manual six-speed
        // baseline.
        trolley.Guia = ModoGuia.FioAereo;
        trolley.CapBateriaKWh = 100;
        trolley.Motor.TConsumoKmkWh = 1.5;
        trolley.Motor.MarchaLentaRpm = 600;
        trolley.Sons.ChaveIgnicaoLigada = "on.wav";
        VehicleNormalizer.Normalize(trolley);
        // Fuel becomes electric and the transmission direct drive. Gears, tank and idle rpm drop
        // to zero, and Autonomia turns into battery range: 100 kWh × 1.5 km/kWh = 150.
        Assert.Equal((TipoCombustivel.Eletrico, TipoCambio.TransmissaoDireta, 0, 0, 0, 150d), (trolley.Motor.Combustivel, trolley.Cambio, trolley.QtdMarchas, trolley.CapTanqueL, trolley.Motor.MarchaLentaRpm, trolley.Autonomia));
        // Both the ignition-key sound and the gear-shift sound are cleared.
        Assert.Equal(("", ""), (trolley.Sons.ChaveIgnicaoLigada, trolley.Sons.PassarMarcha));

        var electric = Valid();
        electric.Motor.Combustivel = TipoCombustivel.Eletrico;
        electric.Cambio = TipoCambio.Automatizado;
        VehicleNormalizer.Normalize(electric);
        // An electric bus not on wires keeps its automated six-speed box; Autonomia is 0 because
        // the baseline sets no battery capacity.
        Assert.Equal((TipoCambio.Automatizado, 6, 0d), (electric.Cambio, electric.QtdMarchas, electric.Autonomia));

        var hybrid = Valid();
        hybrid.Motor.Combustivel = TipoCombustivel.Hibrido;
        hybrid.CapBateriaKWh = 50;
        var diesel = Valid();
        diesel.CapBateriaKWh = 50;
        diesel.Motor.TConsumoKmkWh = 1;
        // Tuple members are evaluated left to right, so Normalize(diesel) has already run when
        // TConsumoKmkWh is read. A hybrid keeps its 50 kWh battery, while a diesel loses both its
        // battery and its km/kWh figure.
        Assert.Equal((50, 0, 0d), (VehicleNormalizer.Normalize(hybrid).CapBateriaKWh, VehicleNormalizer.Normalize(diesel).CapBateriaKWh, diesel.Motor.TConsumoKmkWh));

        var bi = Valid();
        bi.Tipo = TipoVeiculo.Articulado;
        bi.ComprimentoVagao2M = 8;
        bi.ComprimentoVagao3M = 7;
        bi.Cambio = TipoCambio.CVT;
        bi.Sons.Elevador = "lift.wav";
        VehicleNormalizer.Normalize(bi);
        // An articulated body keeps the second car length but zeroes the third. A CVT has no gear
        // count and no gear-shift sound, and the lift sound is cleared because TemElevador is left
        // unset.
        Assert.Equal((8d, 0d, 0, "", ""), (bi.ComprimentoVagao2M, bi.ComprimentoVagao3M, bi.QtdMarchas, bi.Sons.PassarMarcha, bi.Sons.Elevador));

        var automatic = Valid();
        automatic.Cambio = TipoCambio.Automatico;
        automatic.TemElevador = true;
        automatic.Sons.Elevador = "lift.wav";
        VehicleNormalizer.Normalize(automatic);
        // An automatic keeps its six gears yet loses the shift sound; with TemElevador true, the
        // lift sound stays.
        Assert.Equal((6, "", "lift.wav"), (automatic.QtdMarchas, automatic.Sons.PassarMarcha, automatic.Sons.Elevador));
        // The manual baseline keeps its shift sound.
        Assert.Equal("marcha.wav", VehicleNormalizer.Normalize(Valid()).Sons.PassarMarcha);
    }

    [Fact]
    public void Validator_requires_identity_physics_energy_and_sounds()
    {
        Assert.Empty(Codes(Valid()));
        // A null vehicle yields a single code rather than one code per missing field.
        Assert.Equal("vehicle.null", VehicleValidator.Validate(null!).Errors.Single().Code);
        // An empty vehicle reports exactly these six codes, in this order, running from identity
        // through physics, max rpm and tank to the boarding sound.
        Assert.Equal(new[] { "vehicle.id.required", "vehicle.name.required", "vehicle.physics.required", "vehicle.motor.max_rpm.required", "vehicle.tank.required", "vehicle.boarding.required" }, Codes(new Veiculo()));
        // Electric drive needs a battery and an extra sound, while a hybrid needs only the
        // battery.
        Assert.Equal(new[] { "vehicle.battery.required", "vehicle.electric.beep_required" }, Codes(Change(v => v.Motor.Combustivel = TipoCombustivel.Eletrico)));
        Assert.Equal(new[] { "vehicle.battery.required" }, Codes(Change(v => v.Motor.Combustivel = TipoCombustivel.Hibrido)));
        // Mass may come from Dynamics.MassaKg when PesoKg is zero, so either field satisfies the
        // physics rule.
        Assert.Empty(Codes(Change(v => { v.PesoKg = 0; v.Dynamics.MassaKg = 9000; })));
    }

    /// <summary>
    /// Returns a fresh baseline on each call, so one case's changes never leak into another.
    /// </summary>
    private static Veiculo Change(Action<Veiculo> change)
    {
        var v = Valid();
        change(v);
        return v;
    }

    /// <summary>
    /// Each row pairs a code with a change that puts one value outside its accepted range. For
    /// cvt_min_max, first_top and torque_rpm_range, the change instead makes a pair of limits
    /// equal, which shows that equal limits are refused.
    /// </summary>
    public static TheoryData<string, Action<Veiculo>> OutOfRange => new()
    {
        { "vehicle.dyn.mass.range", v => v.Dynamics.MassaKg = 60001 },
        { "vehicle.dyn.wheel_radius.range", v => v.Dynamics.RaioRodaM = 0.1 },
        { "vehicle.dyn.wheelbase.range", v => v.Dynamics.EntreEixosM = 18.5 },
        { "vehicle.dyn.frontal_area.range", v => v.Dynamics.AreaFrontalM2 = 2 },
        { "vehicle.dyn.drag_coef.range", v => v.Dynamics.CoefArrasto = 1.3 },
        { "vehicle.dyn.rolling_coef.range", v => v.Dynamics.CoefRolagem = 0.004 },
        { "vehicle.dyn.grip_coef.range", v => v.Dynamics.CoefAderencia = 0.95 },
        { "vehicle.dyn.steering_response.range", v => v.Dynamics.SteeringResponseDegPerSec = 40 },
        { "vehicle.dyn.yaw_gain.range", v => v.Dynamics.SteeringYawGain = 3.1 },
        { "vehicle.dyn.comfort_accel.range", v => v.Dynamics.ComfortAccelLimitMs2 = 0.4 },
        { "vehicle.dyn.brake_decel.range", v => v.Dynamics.ServiceBrakeDecelG = 0.95 },
        { "vehicle.dyn.creep_torque.range", v => v.Dynamics.CreepTorqueFactor = 0.2 },
        { "vehicle.dyn.retarder_max.range", v => v.Dynamics.RetarderMaxFactor = 0.05 },
        { "vehicle.drv.final_ratio.range", v => v.Drivetrain.FinalDriveRatio = 13 },
        { "vehicle.drv.transmission_efficiency.range", v => v.Drivetrain.TransmissionEfficiency = 0.4 },
        { "vehicle.drv.electric_fixed_ratio.range", v => v.Drivetrain.ElectricFixedRatio = 16 },
        { "vehicle.drv.cvt_min.range", v => v.Drivetrain.CvtRatioMin = 0.2 },
        { "vehicle.drv.cvt_max.range", v => v.Drivetrain.CvtRatioMax = 13 },
        { "vehicle.drv.reverse_ratio.range", v => v.Drivetrain.ReverseRatio = 21 },
        { "vehicle.drv.first_gear_ratio.range", v => v.Drivetrain.FirstGearRatio = 0.9 },
        { "vehicle.drv.top_gear_ratio.range", v => v.Drivetrain.TopGearRatio = 2.1 },
        { "vehicle.drv.idle_torque.range", v => v.Drivetrain.IdleTorqueFactor = 1.1 },
        { "vehicle.drv.high_rpm_torque.range", v => v.Drivetrain.HighRpmMinTorqueFactor = 0.6 },
        { "vehicle.drv.cvt_min_max", v => { v.Drivetrain.CvtRatioMin = 2; v.Drivetrain.CvtRatioMax = 2; } },
        { "vehicle.drv.first_top", v => { v.Drivetrain.FirstGearRatio = 1.5; v.Drivetrain.TopGearRatio = 1.5; } },
        { "vehicle.energy.electric_drive_eff.range", v => v.Energy.ElectricDriveEfficiency = 1.1 },
        { "vehicle.energy.electric_regen_eff.range", v => v.Energy.ElectricRegenEfficiency = 0.2 },
        { "vehicle.energy.electric_standby.range", v => v.Energy.ElectricStandbyKw = 51 },
        { "vehicle.energy.fuel_base.range", v => v.Energy.FuelBaseConsumptionLh = 0.4 },
        { "vehicle.energy.fuel_throttle.range", v => v.Energy.FuelThrottleFactor = 81 },
        { "vehicle.energy.fuel_rpm.range", v => v.Energy.FuelRpmFactor = 31 },
        { "vehicle.energy.fuel_load.range", v => v.Energy.FuelLoadFactor = 0.4 },
        { "vehicle.energy.hybrid_fuel.range", v => v.Energy.HybridFuelFactor = 1.1 },
        { "vehicle.motor.power.range", v => v.Motor.PotenciaCv = 3001 },
        { "vehicle.motor.max_speed.range", v => v.Motor.VelocidadeMaxKmh = 19 },
        { "vehicle.motor.torque.range", v => v.Motor.TorqueNm = 99 },
        { "vehicle.motor.idle_rpm.range", v => v.Motor.MarchaLentaRpm = 3001 },
        { "vehicle.motor.max_rpm.range", v => v.Motor.RpmMax = 1499 },
        { "vehicle.motor.torque_min_rpm.range", v => v.Motor.FaixaTorqueRpmMin = 499 },
        { "vehicle.motor.torque_max_rpm.range", v => v.Motor.FaixaTorqueRpmMax = 10001 },
        { "vehicle.motor.torque_rpm_range", v => { v.Motor.FaixaTorqueRpmMin = 1500; v.Motor.FaixaTorqueRpmMax = 1500; } }
    };

    /// <summary>
    /// Exactly one code is expected, so a change may not also trip any other rule.
    /// </summary>
    [Theory, MemberData(nameof(OutOfRange))]
    public void Each_physics_range_reports_its_code(string code, Action<Veiculo> change) => Assert.Equal(new[] { code }, Codes(Change(change)));
}
