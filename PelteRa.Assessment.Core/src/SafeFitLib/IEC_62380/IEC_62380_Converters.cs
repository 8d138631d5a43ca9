using System;

namespace SafeFitLib.IEC_62380
{
    /// <summary>
    /// This class implements the model for Converters from IEC TR62380
    /// </summary>
    public class IEC_62380_Converters
    {
        /// <summary>
        /// Type codes index L0_Converters; no range check is done, so an out-of-range Type throws
        /// IndexOutOfRangeException.
        /// </summary>
        public const int CONVERTER_LESS_10W = 0;
        public const int CONVERTER_10W_TO_30W = 1;
        public const int Max_Converters_Types = 2;

        public const double L0_CONVERTER_LESS_10W = 100;
        public const double L0_CONVERTER_10W_TO_30W = 130;

        private static readonly double[] L0_Converters = new[] {
			L0_CONVERTER_LESS_10W,
			L0_CONVERTER_10W_TO_30W
		};


		/// <summary>
		/// Calculates the FIT rate for the given parameters.
		/// This method implements the Converters FIT model from IEC TR62380, wich is related only
		/// with the contribution of the thermal cycling failures model.
		/// </summary>
		/// <param name="Type">Converter Type</param>
		/// <param name="Tamb">Temperature</param>
		/// <param name="ti">Percentual timeshare </param>
		/// <param name="Dti">Timesharing activation period (h)</param>
		/// <param name="ni">Number of switch-on and off actions in the timesharing activation period</param>
		/// <param name="dormant">Indicates whether a mission segment is dormant or not</param>
		/// <returns>The Converters FIT value, NaN if mission profile is not valid</returns>
		public static double ComputeFIT(int Type, double[] Tamb, double[] ti, double[] Dti, double[] ni, Boolean[] dormant)
        {
            // Tamb, ti and dormant do not affect the converter result; only the switching profile
            // scales the base rate.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni)) return Double.NaN;

            double accumulated_dormant_time_FIT = 0;
            for (int i = 0; i < Dti.Length; i++)
            {
                double PiN = CalculatePiN(ni[i]);
                accumulated_dormant_time_FIT += PiN * Math.Pow(Dti[i], 0.68);
            }
            // Base rate multiplier: 1 + 0.0030 × Σ Pi_N·Dti^0.68. With a sum of 100, a
            // CONVERTER_LESS_10W gives 100 × 1.3 = 130.
            accumulated_dormant_time_FIT = 1 + 0.0030 * accumulated_dormant_time_FIT;

            // all other cases take the value from the tables and multiply it by the terms sum from the previous equations
            return L0_Converters[Type] * accumulated_dormant_time_FIT;
        }

        public static double CalculatePiN(double ni)
        {
            double Pi_N; // pi_n
            if (ni <= 8760)
            {
                Pi_N = Math.Pow(ni, 0.76);
            }
            else
            {
                Pi_N = 1.7 * Math.Pow(ni, 0.6);
            }
            return Pi_N;
        }
    }
}
