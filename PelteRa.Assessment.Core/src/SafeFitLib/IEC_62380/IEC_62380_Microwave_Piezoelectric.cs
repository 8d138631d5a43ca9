/*
 * Computes a failure rate for microwave passive components and piezoelectric devices. The per-type
 * base factor multiplies the total phase duration plus 0.003 times the summed cycle-count and
 * thermal-swing terms, and no temperature acceleration is applied. ComputeFIT checks the profile
 * through Helper.MissionProfileCheck and returns NaN if the check fails.
 */
using System;

namespace SafeFitLib.IEC_62380
{
    #region Microwave Passive Component, Piezoelectric Device
    /// <summary>
    /// Represents IEC62380 calculation for Microwave Passive Components and Piezoelectric Devices.
    /// Refer to section 6.11 for more details.
    /// </summary>
    public class IEC_62380_Microwave_Piezoelectric
    {
        /* Microwave Passive Component, Piezoelectric Device types */
        public const int MICROWAVE_PASSIVE_FIXED = 0;
        public const int MICROWAVE_PASSIVE_VARIABLE = 1;
        public const int MICROWAVE_PASSIVE_WITH_FERRITE = 2;
        public const int PIEZO_RESONATOR = 3;
        public const int PIEZO_OSCILLATOR_XO_PXO = 4;
        public const int PIEZO_OSCILLATOR_VCXO_TCXO = 5;
        public const int PIEZO_OSCILLATOR_OCXO = 6;
        public const int ACOUSTIC_WAVE_FILTERS = 7;
        /// <summary>
        /// Type indexes L0_Microwave_Piezoelectric directly, so it must be 0 to 7.
        /// </summary>
        public const int Max_Microwave_Piezoelectric_Types = 8;

        /* Microwave Passive Component, Piezoelectric Device parameters */
        public const double L0_MICROWAVE_PASSIVE_FIXED = 2.0;
        public const double L0_MICROWAVE_PASSIVE_VARIABLE = 4.0;
        public const double L0_MICROWAVE_PASSIVE_WITH_FERRITE = 4.0;
        public const double L0_PIEZO_RESONATOR = 5.0;
        public const double L0_PIEZO_OSCILLATOR_XO_PXO = 10.0;
        public const double L0_PIEZO_OSCILLATOR_VCXO_TCXO = 15.0;
        public const double L0_PIEZO_OSCILLATOR_OCXO = 30.0;
        public const double L0_ACOUSTIC_WAVE_FILTERS = 15.0;

        private static readonly double[] L0_Microwave_Piezoelectric =
            new double[] { L0_MICROWAVE_PASSIVE_FIXED,
                           L0_MICROWAVE_PASSIVE_VARIABLE,
                           L0_MICROWAVE_PASSIVE_WITH_FERRITE,
                           L0_PIEZO_RESONATOR,
                           L0_PIEZO_OSCILLATOR_XO_PXO,
                           L0_PIEZO_OSCILLATOR_VCXO_TCXO,
                           L0_PIEZO_OSCILLATOR_OCXO,
                           L0_ACOUSTIC_WAVE_FILTERS };

        #region Compute Failure Rate
        public static double ComputeFIT(int Type,
                              double[] Tamb,
                              double[] ti,
                              double[] Dti,
                              double[] ni,
                              bool[] dormant)
        {

            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            double piT_Sum = 0.0;
            double tiSum = 0.0;
            // Only the durations are summed and ambient temperatures are not read. The loop runs
            // to Tamb.Length, so ti must be at least that long.
            for (int i = 0; i < Tamb.Length; i++)
            {
                tiSum += ti[i];
            }
            piT_Sum = tiSum;

            double dTi_Sum = 0.0;
            for (int i = 0; i < Dti.Length; i++)
            {
                double piN = CalculatePiN(ni[i]);
                // The thermal swing is Dti alone, with no added self-heating term.
                dTi_Sum += piN * Math.Pow(Dti[i], 0.68);
            }

            // Example: PIEZO_RESONATOR (5.0) with one phase of ti = 1, ni = 1000 and Dti = 10
            // gives 5 × (1 + 0.003 × 190.6 × 4.79) ≈ 5 × 3.74 ≈ 18.7.
            return L0_Microwave_Piezoelectric[Type] * (piT_Sum + 0.003 * dTi_Sum);
        }
        #endregion

        /// <summary>
        /// Cycle-count factor: ni^0.76 up to 8760 cycles, and 1.7 × ni^0.6 above.
        /// </summary>
        public static double CalculatePiN(double ni)
        {
            if (ni <= 8760)
            {
                return Math.Pow(ni, 0.76);
            }
            else
            {
                return 1.7 * Math.Pow(ni, 0.6);
            }
        }
    }
    #endregion
}
