/*
 * Data holder for one entry placed by PosX, PosY and AnguloGraus, with a TemManutencao flag and a
 * Numero. Its infrastructure flags, waypoint lists and gate ids match DadosPlataformaTerminal
 * member for member and use the same localization keys, but it has TemManutencao in place of
 * Coberta.
 */
using System.Collections.Generic;
using VelviNex.Shared.Formatting;

namespace VelviNex.Shared.Models.Routes
{
    public class DadosVaga
    {
        // Managed as Element in the Rota
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double AnguloGraus { get; set; }
        /// <summary>
        /// TemManutencao sits with the position data and, unlike the later flags, carries no
        /// Localized attributes.
        /// </summary>
        public bool TemManutencao { get; set; } = false;
        
        // Extra Geometry Data
        public int Numero { get; set; } = 1;
        
        [LocalizedCategory("cat_infra", "editor_layout")]
        [LocalizedDisplayName("has_wire_label", "editor_layout")]
        [LocalizedDescription("has_wire_help", "editor_layout")]
        public bool TemFioAereo { get; set; } = false;
        
        [LocalizedCategory("cat_infra", "editor_layout")]
        [LocalizedDisplayName("has_rail_label", "editor_layout")]
        [LocalizedDescription("has_rail_help", "editor_layout")]
        public bool TemTrilho { get; set; } = false;
        
        /// <summary>
        /// Both waypoint lists start empty rather than null.
        /// </summary>
        [LocalizedCategory("cat_routing", "editor_layout")]
        [LocalizedDisplayName("path_in_label", "editor_layout")]
        [LocalizedDescription("path_in_help", "editor_layout")]
        public List<DadosWaypoint> CaminhoEntrada { get; set; } = new List<DadosWaypoint>();
        
        [LocalizedCategory("cat_routing", "editor_layout")]
        [LocalizedDisplayName("path_out_label", "editor_layout")]
        [LocalizedDescription("path_out_help", "editor_layout")]
        public List<DadosWaypoint> CaminhoSaida { get; set; } = new List<DadosWaypoint>();
        
        /// <summary>
        /// Nullable gate ids start as null, which stays distinct from an id of 0.
        /// </summary>
        [LocalizedCategory("cat_routing", "editor_layout")]
        [LocalizedDisplayName("entry_gate_label", "editor_layout")]
        [LocalizedDescription("entry_gate_help", "editor_layout")]
        public int? PortaoEntradaId { get; set; }
        
        [LocalizedCategory("cat_routing", "editor_layout")]
        [LocalizedDisplayName("exit_gate_label", "editor_layout")]
        [LocalizedDescription("exit_gate_help", "editor_layout")]
        public int? PortaoSaidaId { get; set; }

        /// <summary>
        /// The default Numero of 1 renders as "Vaga 1".
        /// </summary>
        public override string ToString() => $"Vaga {Numero}";
    }
}
