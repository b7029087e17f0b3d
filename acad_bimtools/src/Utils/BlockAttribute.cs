namespace acad_bimtools.Utils
{
    public class BlockAttribute
    {
        public string Text { get; set; }

        public string Tag { get; set; }

        public string Prompt { get; set; }

        public double TextHeight { get; set; }

        public double WidthFactor { get; set; }

        /// <summary>
        /// Invisible unless attributes are displayed.
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// Never displayed.
        /// </summary>
        public bool AbsolutelyHidden { get; set; }
    }
}
