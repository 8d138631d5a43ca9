using System;

namespace SafeFitLib.IEC_62380
{

    /// <summary>
    /// This class implements the model for Displays from IEC TR62380
    /// </summary>
    public class IEC_62380_Displays
    {
        /// <summary>
        /// Type codes index L0_Displays and are not range-checked.
        /// </summary>
        public const int LCD_10CHARACTER = 0;
        public const int CRT_DISPLAY = 1;
        public const int LCD_DISPLAY = 2;
        public const int Max_Displays_Types = 3;

        public const double L0_LCD_10CHARACTER = 50;
        public const double L0_CRT_DISPLAY = 2500;
        public const double L0_LCD_DISPLAY = 1900;

        private static readonly double[] L0_Displays = new[] {
			L0_LCD_10CHARACTER,
			L0_CRT_DISPLAY,
			L0_LCD_DISPLAY
		};

		/// <summary>
		/// Calculates the FIT rate for the given parameters.
		/// This method implements the displays FIT model from IEC TR62380, wich is related only
		/// with the contribution of the thermal cycling failures model.
		/// </summary>
		/// <param name="Type">Displays Type</param>
		/// <param name="Tamb">Temperature</param>
		/// <param name="ti">Percentual timeshare </param>
		/// <param name="Dti">Timesharing activation period (h)</param>
		/// <param name="ni">Number of switch-on and off actions in the timesharing activation period</param>
		/// <param name="dormant">Indicates whether a mission segment is dormant or not</param>
		/// <returns>The Displays FIT value, NaN if mission profile is not valid</returns>
		public static double ComputeFIT(int Type, double[] Tamb, double[] ti, double[] Dti, double[] ni, Boolean[] dormant)
        {
            // Only the switching profile matters here; Tamb, ti and dormant are validated but
            // otherwise unused.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni)) return Double.NaN;

            double accumulated_dormant_time_FIT = 0;
            for (int i = 0; i < Dti.Length; i++)
            {
                double PiN = CalculatePiN(ni[i]);
                accumulated_dormant_time_FIT += PiN * Math.Pow(Dti[i], 0.68);
            }
            // The multiplier is 1 + 0.0030 × Σ Pi_N·Dti^0.68, the same switching weight as for
            // converters. A sum of 100 turns an LCD_DISPLAY's 1900 into 1900 × 1.3 = 2470.
            accumulated_dormant_time_FIT = 1 + 0.0030 * accumulated_dormant_time_FIT;

            // all other cases take the value from the tables and multiply it by the terms sum from the previous equations
            return L0_Displays[Type] * accumulated_dormant_time_FIT;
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
