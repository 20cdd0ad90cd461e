/*
 * Makes a Veiculo consistent before use. A null input becomes a new Veiculo, null strings and
 * sub-objects get defaults, legacy JSON keys are migrated, and null sound paths become empty.
 * Three rule passes then clear fields that do not apply, running in order: powertrain, body type,
 * transmission. All passes change the same object, so a later pass sees earlier changes. For
 * example, the powertrain pass can set Cambio to TransmissaoDireta, and the transmission pass then
 * zeroes QtdMarchas and clears the gear-shift sounds.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using VelviNex.Shared.Models.Vehicles;

namespace VelviNex.Shared.Normalization
{
    /// <summary>
    /// Normalizes a loaded Veiculo before editor/IO consumption.
    /// </summary>
    public static class VehicleNormalizer
    {
        /// <summary>
        /// Returns the given instance when it is non-null, so callers holding the reference see
        /// every change.
        /// </summary>
        public static Veiculo Normalize(Veiculo? veh)
        {
            if (veh == null)
                veh = new Veiculo();

            // These defaults must come first, because the later passes dereference Motor and Sons
            // without null checks.
            veh.Id ??= "";
            veh.Nome ??= "";
            veh.Fabricante ??= "";
            veh.Motor ??= new Motor();
            veh.Dynamics ??= new VehicleDynamics();
            veh.Drivetrain ??= new VehicleDrivetrain();
            veh.Energy ??= new VehicleEnergy();
            veh.Sons ??= new Sons();

            // Runs after the defaults and only fills fields that are still 0.
            MigrateLegacyJsonKeys(veh);

            // Compatibility fallback: missing sound paths become empty.
            NormalizeCompatibility(veh);

            // Domain rules first (construction class).
            NormalizeByPowertrain(veh);

            // Structural rules by body format.
            NormalizeByBodyType(veh);

            // Transmission rules after energy/powertrain.
            NormalizeByTransmission(veh);

            return veh;
        }

        private static void MigrateLegacyJsonKeys(Veiculo veh)
        {
            IDictionary<string, JToken>? extras = veh.LegacyJsonExtras;
            if (extras == null || extras.Count == 0)
                return;

            // PesoKg 0 with extras {"peso": "12000"} becomes 12000, while a nonzero PesoKg keeps
            // its value and the legacy key is ignored.
            if (veh.PesoKg == 0 && TryReadInt(extras, "peso", out int legacyPeso))
                veh.PesoKg = legacyPeso;

            if (veh.AlturaMm == 0 && TryReadInt(extras, "altura", out int legacyAltura))
                veh.AlturaMm = legacyAltura;

            if (veh.LarguraMm == 0 && TryReadInt(extras, "largura", out int legacyLargura))
                veh.LarguraMm = legacyLargura;

            if (veh.CapTanqueL == 0 && TryReadInt(extras, "cap_tanque", out int legacyCapTanque))
                veh.CapTanqueL = legacyCapTanque;

            // Cleared whether or not any key was used, so unread legacy keys are discarded.
            veh.LegacyJsonExtras = null;
        }

        /// <summary>
        /// Sets value to 0 and returns false unless the token can be read as a whole number.
        /// </summary>
        private static bool TryReadInt(IDictionary<string, JToken> extras, string key, out int value)
        {
            value = 0;
            // A missing key gives false, and a JSON null token matches no branch below, so it also
            // ends in false.
            if (!extras.TryGetValue(key, out JToken? token) || token == null)
                return false;

            if (token.Type == JTokenType.Integer)
            {
                value = token.Value<int>();
                return true;
            }

            if (token.Type == JTokenType.Float)
            {
                // Floats are truncated toward zero, so 3.9 becomes 3.
                value = (int)token.Value<double>();
                return true;
            }

            // Strings are parsed with the invariant culture and integer style only, so "12.5" or
            // "1,000" fail.
            if (token.Type == JTokenType.String &&
                int.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                value = parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sons.Elevador is not set here; only the body-type pass touches it, and only when
        /// TemElevador is false.
        /// </summary>
        private static void NormalizeCompatibility(Veiculo veh)
        {
            Sons sons = veh.Sons;

            sons.Motor ??= "";
            sons.MotorExt ??= "";
            sons.Start ??= "";
            sons.Shutdown ??= "";
            sons.Buzina ??= "";
            sons.PortaAbrir ??= "";
            sons.PortaFechar ??= "";
            sons.ChaveIgnicaoLigada ??= "";
            sons.ChaveIgnicaoDesligada ??= "";
            sons.FreioMotor ??= "";
            sons.FreioMotorExt ??= "";
            sons.PassarMarcha ??= "";
            sons.PassarMarchaExt ??= "";
        }

        /// <summary>
        /// Applies only to FioAereo or Trilho guidance. Forcing Eletrico here makes
        /// NormalizeByPowertrain treat the vehicle as electric. Automatico and CVT are left
        /// unchanged.
        /// </summary>
        private static void NormalizeElectricGuiado(Veiculo veh)
        {
            if (veh.Guia == ModoGuia.FioAereo || veh.Guia == ModoGuia.Trilho)
            {
                // For guided electric vehicles, motor class is electric
                veh.Motor.Combustivel = TipoCombustivel.Eletrico;

                // Guided electric vehicles use a single drive ratio, no manual gearing.
                veh.QtdMarchas = 0;

                if (veh.Cambio == TipoCambio.Manual || veh.Cambio == TipoCambio.Automatizado)
                {
                    veh.Cambio = TipoCambio.TransmissaoDireta;
                }
            }
        }

        private static void NormalizeByPowertrain(Veiculo veh)
        {
            // Must run before isElectric is read so that the forced fuel type takes effect.
            NormalizeElectricGuiado(veh);

            bool isElectric = veh.Motor.Combustivel == TipoCombustivel.Eletrico;
            bool isHybrid = veh.Motor.Combustivel == TipoCombustivel.Hibrido;

            if (isElectric)
            {
                // Automatizado is converted only when there are no gears; for guided vehicles
                // QtdMarchas was already set to 0 above, so they always convert.
                if (veh.Cambio == TipoCambio.Manual ||
                    (veh.Cambio == TipoCambio.Automatizado && veh.QtdMarchas <= 0))
                {
                    veh.Cambio = TipoCambio.TransmissaoDireta;
                }

                // Electric vehicles lose their fuel-tank, fuel-consumption and idle values and
                // their ignition and engine-brake sounds.
                veh.CapTanqueL = 0;
                veh.Motor.TConsumo = 0;
                veh.Motor.MarchaLentaRpm = 0;

                veh.Sons.ChaveIgnicaoLigada = "";
                veh.Sons.ChaveIgnicaoDesligada = "";
                veh.Sons.FreioMotor = "";
                veh.Sons.FreioMotorExt = "";
            }
            else
            {
                // Hybrids keep both battery and fuel fields; pure combustion vehicles have their
                // battery fields zeroed.
                if (!isHybrid)
                {
                    veh.CapBateriaKWh = 0;
                    veh.Motor.TConsumoKmkWh = 0;
                }
            }
        }

        private static void NormalizeByTransmission(Veiculo veh)
        {
            bool isCvt = veh.Cambio == TipoCambio.CVT;
            bool isDirect = veh.Cambio == TipoCambio.TransmissaoDireta;

            // Gear count is meaningful only for Manual, Automatizado and Automatico.
            if (isDirect || isCvt)
            {
                veh.QtdMarchas = 0;
            }

            // Gear-shift sounds survive only for Manual and Automatizado.
            if (veh.Cambio == TipoCambio.Automatico || isCvt || isDirect)
            {
                veh.Sons.PassarMarcha = "";
                veh.Sons.PassarMarchaExt = "";
            }
        }

        private static void NormalizeByBodyType(Veiculo veh)
        {
            bool isArticulado = veh.Tipo == TipoVeiculo.Articulado;
            bool isBiarticulado = veh.Tipo == TipoVeiculo.Biarticulado;

            // An Articulado keeps ComprimentoVagao2M but has ComprimentoVagao3M zeroed; a
            // Biarticulado keeps both.
            if (!isArticulado && !isBiarticulado)
            {
                veh.ComprimentoVagao2M = 0;
            }

            if (!isBiarticulado)
            {
                veh.ComprimentoVagao3M = 0;
            }

            if (!veh.TemElevador)
            {
                veh.Sons.Elevador = "";
            }
        }
    }
}
