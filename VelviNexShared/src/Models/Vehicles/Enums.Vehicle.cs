/*
 * Enumerations for vehicle data: vehicle type, engine position, fuel, transmission and guidance
 * mode. Each has Desconhecido as 0, except ModoGuia, where 0 is Livre.
 */
namespace VelviNex.Shared.Models.Vehicles;

public enum TipoVeiculo
{
    Desconhecido = 0,
    Urbano = 1,
    Rodoviario = 2,
    MicroOnibus = 3,
    Articulado = 4,
    Biarticulado = 5,
    DoubleDecker = 6,
    Escolar = 7,
    Turismo = 8,
    Executivo = 9
}

public enum PosicaoMotor
{
    Desconhecido = 0,
    Dianteiro = 1,
    Central = 2,
    Traseiro = 3,
}

public enum TipoCombustivel
{
    Desconhecido = 0,
    Diesel = 1,
    Biodiesel = 2,
    Gasolina = 3,
    Etanol = 4,
    Flex = 5,
    GNV = 6,
    GLP = 7,
    Biometano = 8,
    Eletrico = 9,
    Hibrido = 10,
    Hidrogenio = 11,
}

public enum TipoCambio
{
    Desconhecido = 0,
    Manual = 1,
    Automatico = 2,
    Automatizado = 3,
    CVT = 4,
    TransmissaoDireta = 5,
}

public enum ModoGuia
{
    /// <summary>
    /// An unset guidance mode is therefore Livre.
    /// </summary>
    Livre = 0,
    Trilho = 1,
    FioAereo = 2,
}
