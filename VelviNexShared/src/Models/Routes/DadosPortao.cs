/*
 * Data holder for a gate. PosX, PosY and AnguloGraus position it; Numero, Nome, Tipo and LarguraM
 * describe it; and two false-by-default flags mark infrastructure, with the same localization keys
 * used on the platform and slot classes.
 */
using VelviNex.Shared.Formatting;

namespace VelviNex.Shared.Models.Routes
{
    public class DadosPortao
    {
        // Managed as Element in the Rota
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double AnguloGraus { get; set; }
        
        // Extra Config Data
        public int Numero { get; set; } = 1;
        /// <summary>
        /// The default Nome is fixed text and is never rebuilt from Numero, and ToString returns
        /// Nome, so renumbering a gate leaves its displayed text unchanged.
        /// </summary>
        public string Nome { get; set; } = "Portão 1";
        
        /// <summary>
        /// Tipo has no initializer, so it starts as the enum value 0.
        /// </summary>
        [LocalizedCategory("cat_basics", "editor_layout")]
        [LocalizedDisplayName("gate_type_label", "editor_layout")]
        [LocalizedDescription("gate_type_help", "editor_layout")]
        public TipoPortao Tipo { get; set; }
        
        /// <summary>
        /// LarguraM defaults to 10.0, while most other size fields in these classes default to 0.
        /// </summary>
        public double LarguraM { get; set; } = 10.0;
        
        [LocalizedCategory("cat_infra", "editor_layout")]
        [LocalizedDisplayName("has_wire_label", "editor_layout")]
        [LocalizedDescription("has_wire_help", "editor_layout")]
        public bool TemFioAereo { get; set; } = false;
        
        [LocalizedCategory("cat_infra", "editor_layout")]
        [LocalizedDisplayName("has_rail_label", "editor_layout")]
        [LocalizedDescription("has_rail_help", "editor_layout")]
        public bool TemTrilho { get; set; } = false;

        public override string ToString() => Nome;
    }
}
