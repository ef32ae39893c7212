using System;

namespace SLC1_N.Helper
{
    /// <summary>
    /// Counts the parts of this station: OK, NG and their total.
    /// </summary>
    public class Production
    {
        private int ok;
        private int ng;

        public void AddOK()
        {
            ok++;
        }

        public void AddNG()
        {
            ng++;
        }

        public int GetTotal()
        {
            return ok + ng;
        }

        public int GetOK()
        {
            return ok;
        }

        public int GetNG()
        {
            return ng;
        }

        /// <summary>
        /// OK parts as a percentage of the total, rounded to 2 decimals; 0 while nothing is counted.
        /// </summary>
        public double GetOKRate()
        {
            return GetTotal() == 0 ? 0 : Math.Round(ok * 100.0 / GetTotal(), 2);
        }
    }
}
