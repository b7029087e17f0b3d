/*
 * Drawing settings held in one shared Default instance with defaults set in code: scale 100,
 * Arial, width factor 1, and of the R flags only RName and RArea on.
 */
namespace acad_bimtools.Properties
{
    public class Settings
    {
        public static Settings Default { get; } = new Settings();

        public double Scale { get; set; } = 100;

        public string Font { get; set; } = "Arial";

        public double WidthFactor { get; set; } = 1;

        public bool RName { get; set; } = true;

        public bool RArea { get; set; } = true;

        public bool RFloor { get; set; }

        public bool RWall { get; set; }

        public bool RCeiling { get; set; }

        public bool RNote { get; set; }
    }
}
