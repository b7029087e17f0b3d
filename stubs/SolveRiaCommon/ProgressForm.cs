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

        public void Increment(int step)
        {
            value += step;
            Console.Write("\r" + string.Format(Format, value, maximum));
        }
    }
}
