/*
 * Holds one vehicle's sound references as strings, one property per event, most of them paired
 * with a same-named Ext variant; every property starts as an empty string. The numbered comments
 * tag each group with slot numbers, and a few properties carry none. VehicleValidator reads only
 * two of them: ApitoEletrica for electric vehicles and Embarque for all vehicles.
 */
namespace VelviNex.Shared.Models.Vehicles;

/// <summary>
/// The defaults are empty, but Newtonsoft sets a property to null when the JSON holds an explicit
/// null, so readers that test with string.IsNullOrWhiteSpace, as VehicleValidator does, treat both
/// the same.
/// </summary>
public class Sons
{
    // 0 (Idle)
    public string Motor { get; set; } = "";
    public string MotorExt { get; set; } = "";

    // 1 (Accel)
    public string MotorX1 { get; set; } = "";
    public string MotorX2 { get; set; } = "";
    public string MotorX3 { get; set; } = "";
    public string MotorX4 { get; set; } = "";
    public string MotorX5 { get; set; } = "";

    /// <summary>
    /// Each of MotorX1 to MotorX5 has an Ext twin here, so the accel slot holds ten strings in all,
    /// unlike the single-string slots.
    /// </summary>
    public string MotorX1Ext { get; set; } = "";
    public string MotorX2Ext { get; set; } = "";
    public string MotorX3Ext { get; set; } = "";
    public string MotorX4Ext { get; set; } = "";
    public string MotorX5Ext { get; set; } = "";

    // 2 (Decel)
    public string MotorDecel { get; set; } = "";
    public string MotorDecelExt { get; set; } = "";

    // 3 (KeyIgnitionOn)
    public string ChaveIgnicaoLigada { get; set; } = "";

    // 4 (KeyIgnitionOff)
    public string ChaveIgnicaoDesligada { get; set; } = "";

    // 5 (Start), 8 (StartExt)
    public string Start { get; set; } = "";
    public string StartExt { get; set; } = "";

    // 6 (Shutdown), 9 (ShutdownExt)
    public string Shutdown { get; set; } = "";
    public string ShutdownExt { get; set; } = "";

    // 7 (Seta Loop)
    public string Seta { get; set; } = "";

    // 10 (KeySetaOn), 11 (KeySetaOff)
    public string ChaveSetaLigada { get; set; } = "";
    public string ChaveSetaDesligada { get; set; } = "";

    // 12 / 13 / 14 / 15
    public string PortaAbrir { get; set; } = "";
    public string PortaFechar { get; set; } = "";
    public string PortaAbrirExt { get; set; } = "";
    public string PortaFecharExt { get; set; } = "";

    // 16 / 17
    public string Buzina { get; set; } = "";
    public string BuzinaExt { get; set; } = "";

    // 18 / 19
    public string SomRe { get; set; } = "";
    public string SomReExt { get; set; } = "";

    // 20 / 21
    public string Rodas { get; set; } = "";
    public string RodasExt { get; set; } = "";

    // 22 / 23
    public string Diferencial { get; set; } = "";
    public string DiferencialExt { get; set; } = "";

    // 24 / 25
    public string FreioAr { get; set; } = "";
    public string FreioArExt { get; set; } = "";

    // 26 / 27
    public string FreioEmergencia { get; set; } = "";
    public string FreioEmergenciaExt { get; set; } = "";

    // 28 / 29
    public string FreioMao { get; set; } = "";
    public string FreioMaoExt { get; set; } = "";

    // 30 / 31
    public string LiberaFreio { get; set; } = "";
    public string LiberaFreioExt { get; set; } = "";

    // 32 / 33
    public string LiberaFreioMao { get; set; } = "";
    public string LiberaFreioMaoExt { get; set; } = "";

    // 34 / 35
    public string TrocaAr { get; set; } = "";
    public string TrocaArExt { get; set; } = "";

    // 36 / 37
    public string LiberaAr { get; set; } = "";
    public string LiberaArExt { get; set; } = "";

    // 38 / 39
    public string Campainha { get; set; } = "";
    public string CampainhaExt { get; set; } = "";

    // 40 / 41
    public string Ventilacao { get; set; } = "";
    public string VentilacaoExt { get; set; } = "";

    // 42
    public string Catraca { get; set; } = "";

    // 43
    public string Validador { get; set; } = "";

    // 44
    public string CintoSeguranca { get; set; } = "";

    /// <summary>
    /// Has no slot comment; VehicleValidator adds vehicle.electric.beep_required when this is blank
    /// and Combustivel is Eletrico, and ignores it for any other fuel type.
    /// </summary>
    public string ApitoEletrica { get; set; } = "";

    /// <summary>
    /// Unlike most entries, this Ext property has no plain counterpart in the class.
    /// </summary>
    public string VentoinhaExt { get; set; } = "";

    // 48 / 49
    public string FreioMotor { get; set; } = "";
    public string FreioMotorExt { get; set; } = "";

    /// <summary>
    /// PastilhaFreio and Eixo form plain/Ext pairs like the numbered groups but carry no slot
    /// number.
    /// </summary>
    public string PastilhaFreio { get; set; } = "";
    public string PastilhaFreioExt { get; set; } = "";

    public string Eixo { get; set; } = "";
    public string EixoExt { get; set; } = "";

    // 53 / 54 (Compressor)
    public string Compressor { get; set; } = "";
    public string CompressorExt { get; set; } = "";

    // 55 / 56 (Air relief valve)
    public string AlivioAr { get; set; } = "";
    public string AlivioArExt { get; set; } = "";

    // 57 - Hazard lights loop
    public string PiscaAlerta { get; set; } = "";

    // 58 / 59 / 60 - Windscreen wiper: loop, on, off
    public string Limpador { get; set; } = "";
    /// <summary>
    /// LimpadorOn and LimpadorOff sit beside the Limpador loop as separate strings, so each can be
    /// left empty on its own.
    /// </summary>
    public string LimpadorOn { get; set; } = "";
    public string LimpadorOff { get; set; } = "";

    // 61 / 62 (Gear shift sound inside/outside)
    public string PassarMarcha { get; set; } = "";
    public string PassarMarchaExt { get; set; } = "";

    /// <summary>
    /// The properties from here to the end carry no slot numbers; among them, only Embarque is
    /// checked by VehicleValidator.
    /// </summary>
    public string Elevador { get; set; } = "";

    /// <summary>
    /// Required for every vehicle: a blank or whitespace-only value makes VehicleValidator add
    /// vehicle.boarding.required.
    /// </summary>
    public string Embarque { get; set; } = "";

    public string EmbreagemPressionar { get; set; } = "";
    public string EmbreagemSoltar { get; set; } = "";

    public string PortaCabineAbrir { get; set; } = "";
    public string PortaCabineFechar { get; set; } = "";

    public string JanelaAbrir { get; set; } = "";
    public string JanelaFechar { get; set; } = "";
}
