/*
 * Data holder for a single point with position and angle; each of its three members carries only a
 * display-name key.
 */
using VelviNex.Shared.Formatting;

namespace VelviNex.Shared.Models.Routes
{
    public class DadosWaypoint
    {
        [LocalizedDisplayName("wp_x_label", "editor_layout")]
        public double PosX { get; set; }
        
        [LocalizedDisplayName("wp_y_label", "editor_layout")]
        public double PosY { get; set; }
        
        [LocalizedDisplayName("wp_angle_label", "editor_layout")]
        public double AnguloGraus { get; set; }

        /// <summary>
        /// The format "0.#" keeps at most one decimal under the current culture, so 12.34, 5 and 90
        /// give "(12.3, 5) @ 90°".
        /// </summary>
        public override string ToString() => $"({PosX:0.#}, {PosY:0.#}) @ {AnguloGraus:0.#}°";
    }
}
