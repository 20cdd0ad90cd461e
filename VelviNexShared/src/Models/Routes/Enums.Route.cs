/*
 * Enumerations for route data: route type, side, element direction, gate type, element type,
 * traffic-light type, urban density, surface, structure size and shelter type. Every value is
 * explicit, and 0 is what an unset field holds.
 */
using System.ComponentModel;

namespace VelviNex.Shared.Models.Routes;

public enum TipoRota
{
    Desconhecido = 0,
    LinhaUrbana = 1,
    LinhaMetropolitana = 2,
    Rodoviaria = 3,
    Circular = 4,
    Seletivo = 5,
    Escolar = 6,
    Turismo = 7,
    Executivo = 8,
    VLT = 9,
    Trolebus = 10
}

public enum Lado
{
    /// <summary>
    /// Direita is 0, so an unset Lado means the right side.
    /// </summary>
    Direita = 0,
    Esquerda = 1,
    Ambos = 2,
    Centro = 3
}

public enum DirecaoElemento
{
    Nenhuma = 0,
    Reto = 1,
    Esquerda = 2,
    Direita = 3
}

public enum TipoPortao
{
    /// <summary>
    /// These descriptions are localization keys, translated once LocalizedEnumConverter is
    /// registered for TipoPortao; the other enums here have none and show member names.
    /// </summary>
    [Description("editor_route.tipo_portao_Ambos")]
    Ambos = 0,

    [Description("editor_route.tipo_portao_Entrada")]
    Entrada = 1,

    [Description("editor_route.tipo_portao_Saida")]
    Saida = 2
}

public enum TipoElemento
{
    Desconhecido = 0,
    Rua = 1,
    Curva = 2,
    Cruzamento = 3,
    Semaforo = 4,
    Aclive = 5,
    Declive = 6,
    Ponto = 7,
    Terminal = 8,
    Garagem = 9,
    Tunel = 10,
    Viaduto = 11,
    Ponte = 12,
    QuebraMola = 13,
    Pedagio = 14,
    Placa = 15,
    Posto = 16,
    Radar = 17,
    Rotatoria = 18
}

public enum TipoSemaforo
{
    Desconhecido = 0,
    Veicular = 1,
    Pedestre = 2,
    Inteligente = 3
}

public enum DensidadeUrbana
{
    Desconhecida = 0,
    Rural = 1,
    Rodovia = 2,
    Bairro = 3,
    CentroComercial = 4,
    Industrial = 5
}

public enum SuperficieVia
{
    Desconhecida = 0,
    Asfalto = 1,
    Concreto = 2,
    Paralelepipedo = 3,
    Terra = 4,
    Brita = 5,
    Madeira = 6,
    Grama = 7
}

public enum TamanhoEstrutura
{
    Desconhecido = 0,
    Pequeno = 1,
    Medio = 2,
    Grande = 3
}

public enum TipoAbrigo
{
    Padrao = 0,
    Totem = 1,
    AbrigoSimples = 2,
    AbrigoGrande = 3,
    EstacaoTubo = 4
}
