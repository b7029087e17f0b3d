// Stand-in for the maker's shared library: the progress window, writing its progress on the console.
using System;

namespace SolveriaTools.Common
{
    public class ProgressForm
    {
        private int maximum;
        private int value;

        /// <summary>
        /// A format with {0} for the current step and {1} for the maximum.
        /// </summary>
        public string Format { get; set; } = "{0} / {1}";

        public void SetMaximum(int maximum)
        {
            this.maximum = maximum;
            value = 0;
        }

        /// <summary>
        /// Writes a line each time another tenth of the maximum is reached.
        /// </summary>
        public void Increment(int step)
        {
            var tenth = Math.Max(maximum, 1) / 10.0;
            value += step;
            if (Math.Floor(value / tenth) != Math.Floor((value - step) / tenth))
            {
                Console.Write("\n" + string.Format(Format, value, maximum));
            }
        }
    }
}
