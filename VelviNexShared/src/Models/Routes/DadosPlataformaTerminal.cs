/*
 * Data holder for one platform entry, positioned by PosX, PosY and AnguloGraus and configured by
 * the remaining members. Only TemFioAereo, TemTrilho and the four routing members carry the three
 * Localized attributes, each given a key string and "editor_layout". The position members, Numero
 * and Coberta carry none.
 */
using System.Collections.Generic;
using VelviNex.Shared.Formatting;

namespace VelviNex.Shared.Models.Routes
{
    public class DadosPlataformaTerminal
    {
        // Managed as Element in the Rota
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double AnguloGraus { get; set; }
        
        // Extra Config Data
        public int Numero { get; set; } = 1;
        /// <summary>
        /// Coberta starts true, while both infrastructure flags below start false.
        /// </summary>
        public bool Coberta { get; set; } = true;
        
        /// <summary>
        /// These same key strings appear on the matching flags of DadosPortao and DadosVaga.
        /// </summary>
        [LocalizedCategory("cat_infra", "editor_layout")]
        [LocalizedDisplayName("has_wire_label", "editor_layout")]
        [LocalizedDescription("has_wire_help", "editor_layout")]
        public bool TemFioAereo { get; set; } = false;
        
        [LocalizedCategory("cat_infra", "editor_layout")]
        [LocalizedDisplayName("has_rail_label", "editor_layout")]
        [LocalizedDescription("has_rail_help", "editor_layout")]
        public bool TemTrilho { get; set; } = false;
        
        /// <summary>
        /// Both waypoint lists start empty, so code can append to them without a null check unless
        /// a setter has assigned null.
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
        /// Nullable, so an unset gate stays distinct from an id of 0; both ids start as null.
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
        /// With the default Numero of 1 this returns "Plataforma 1".
        /// </summary>
        public override string ToString() => $"Plataforma {Numero}";
    }
}
