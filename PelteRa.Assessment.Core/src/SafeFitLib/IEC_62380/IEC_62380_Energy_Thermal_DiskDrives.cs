using System;

namespace SafeFitLib.IEC_62380
{

    /// <summary>
    /// This class implements the model for Battery and disk drives from IEC TR62380
    /// </summary>
    public class IEC_62380_Energy_Thermal_DiskDrives
    {
        /// <summary>
        /// Type codes index L0_Energy_Thermal_DiskDrives and are not range-checked.
        /// </summary>
        public const int BATTERY_PRIMARY_CELLS = 0;
        public const int BATTERY_SECONDARY_CELLS_NiCd = 1;
        public const int BATTERY_SECONDARY_CELLS_LiIon = 2;
        public const int FAN_FOR_IC = 3;
        public const int BALL_BEARING_FAN = 4;
        public const int BEARING_FAN = 5;
        public const int THERMOELECTRIC_COOLER = 6;
        public const int LONG_DURATION_DISK_DRIVE = 7;
        public const int Max_Energy_Thermal_DiskDrives_Types = 8;

        public const double L0_BATTERY_PRIMARY_CELLS = 20;
        public const double L0_BATTERY_SECONDARY_CELLS_NiCd = 100;
        public const double L0_BATTERY_SECONDARY_CELLS_LiIon = 150;
        public const double L0_FAN_FOR_IC = 500;
        public const double L0_BALL_BEARING_FAN = 1500;
        public const double L0_BEARING_FAN = 2500;
        public const double L0_THERMOELECTRIC_COOLER = 20;
        public const double L0_LONG_DURATION_DISK_DRIVE = 2800;

        private static readonly double[] L0_Energy_Thermal_DiskDrives = new[] {
			L0_BATTERY_PRIMARY_CELLS,
			L0_BATTERY_SECONDARY_CELLS_NiCd,
			L0_BATTERY_SECONDARY_CELLS_LiIon,
			L0_FAN_FOR_IC,
			L0_BALL_BEARING_FAN,
			L0_BEARING_FAN,
			L0_THERMOELECTRIC_COOLER,
			L0_LONG_DURATION_DISK_DRIVE
		};

		/// <summary>
		/// Calculates the FIT rate for the given parameters.
		/// This method implements the Thermal and disk drives FIT model from IEC TR62380, related with a constant contribution.
		/// </summary>
		/// <param name="Type">Thermal and disk drives Type</param>
		/// <param name="Tamb">Temperature</param>
		/// <param name="ti">Percentual timeshare </param>
		/// <param name="Dti">Timesharing activation period (h)</param>
		/// <param name="ni">Number of switch-on and off actions in the timesharing activation period</param>
		/// <param name="dormant">Indicates whether a mission segment is dormant or not</param>
		/// <returns>The Thermal and disk drives FIT value, NaN if mission profile is not valid</returns>
		public static double ComputeFIT(int Type, double[] Tamb, double[] ti, double[] Dti, double[] ni, Boolean[] dormant)
        {
            // The profile affects the result only by turning it into NaN when invalid; otherwise
            // the rate is the fixed table value.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni)) return Double.NaN;

            // all other cases take the value from the tables
            return L0_Energy_Thermal_DiskDrives[Type];
        }

        /// <summary>
        /// Not used by ComputeFIT in this class.
        /// </summary>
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
