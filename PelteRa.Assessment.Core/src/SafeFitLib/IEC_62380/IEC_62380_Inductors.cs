/*
 * Computes a failure rate for inductors and transformers from a mission profile. ComputeFIT checks
 * the profile with Helper.MissionProfileCheck and derives one temperature rise with CalculateTr.
 * It then sums CalculatePiT weighted by each phase's ti, and CalculatePiN times the thermal swing
 * raised to 0.68, and scales both sums by the per-type factor. Every member is static and no
 * method writes to a field.
 */
using System;

namespace SafeFitLib.IEC_62380
{
    #region Inductors, Transformers
    /// <summary>
    /// Represents IEC 62380 calculation for Inductors, Transformers.
    /// Refer to section 6.3 for more details.
    /// </summary>
    public class IEC_62380_Inductors
    {
        /* Inductors, Transformers types*/
        public const int INDUCTOR_LOW_CURRENT_FIXED = 0;
        public const int INDUCTOR_LOW_CURRENT_VARIABLE = 1;
        public const int INDUCTOR_POWER_INDUCTOR = 2;
        public const int TRANSFORMER_SIGNAL = 3;
        public const int TRANSFORMER_POWER = 4;
        /// <summary>
        /// Type indexes PARAM_Inductors directly, so it must be 0 to 4.
        /// </summary>
        public const int Max_Inductors_Types = 5;

        /* Inductors, Transformers parameters */
        public const double PARAM_INDUCTOR_LOW_CURRENT_FIXED = 0.2;
        public const double PARAM_INDUCTOR_LOW_CURRENT_VARIABLE = 0.4;
        public const double PARAM_INDUCTOR_POWER_INDUCTOR = 0.6;
        public const double PARAM_TRANSFORMER_SIGNAL = 1.5;
        public const double PARAM_TRANSFORMER_POWER = 3.0;

        /// <summary>
        /// Entry k matches type code k.
        /// </summary>
        private static readonly double[] PARAM_Inductors =
            new double[] { PARAM_INDUCTOR_LOW_CURRENT_FIXED,
                           PARAM_INDUCTOR_LOW_CURRENT_VARIABLE,
                           PARAM_INDUCTOR_POWER_INDUCTOR,
                           PARAM_TRANSFORMER_SIGNAL,
                           PARAM_TRANSFORMER_POWER };

        #region Compute Failure Rate
        public static double ComputeFIT(int Type,
                                        double powerLoss,
                                        double RadiantSurface,
                                        double[] Tamb,
                                        double[] ti,
                                        double[] Dti,
                                        double[] ni,
                                        bool[] dormant,
                                        double DtComp)
        {

            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }


            // The same rise is used in every phase; a positive DtComp replaces the computed value.
            double tR = CalculateTr(powerLoss, RadiantSurface, DtComp);

            double piT_Sum = 0.0;
            for (int i = 0; i < Tamb.Length; i++)
            {
                double piT = CalculatePiT(Tamb[i], tR);
                piT_Sum += piT * ti[i];
            }

            double piN_Sum = 0.0;
            for (int i = 0; i < Dti.Length; i++)
            {
                double piN = CalculatePiN(ni[i]);
                double dT = 0.0;
                if (!dormant[i])
                {
                    // Active phases add a third of the rise to the swing; dormant phases use Dti
                    // as given.
                    dT = Dti[i] + tR / 3.0;
                }
                else
                {
                    dT = Dti[i];
                }

                piN_Sum += piN * Math.Pow(dT, 0.68);
            }

            // The type factor multiplies both terms, and the cycling sum carries a 0.007 weight
            // against the duration-weighted temperature sum.
            return PARAM_Inductors[Type] * (piT_Sum + 0.007 * piN_Sum);
        }
        #endregion

        /// <summary>
        /// Uses the same breakpoint and exponents as the other classes: ni^0.76 up to 8760 cycles,
        /// and 1.7 × ni^0.6 above.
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

        /// <summary>
        /// The rise is 8.2 × powerLoss / radiantSurface, so 2 W over 4 gives 4.1. A zero
        /// radiantSurface yields infinity, or NaN when powerLoss is also zero, unless DtComp &gt; 0
        /// replaces it.
        /// </summary>
        public static double CalculateTr(double powerLoss,
                                         double radiantSurface,
                                         double DtComp)
        {
            double tR = 8.2 * powerLoss / radiantSurface;

            if (DtComp > 0.0)
            {
                tR = DtComp;
            }

            return tR;
        }

        public static double CalculatePiT(double Tamb,
                                          double tR)
        {
            // The reference is 303 K, so piT = 1 when Tamb + tR = 30 °C. Tamb 40 with tR 10 gives
            // exp(1740 × (1/303 − 1/323)) ≈ 1.43.
            double piT = Math.Exp(1740 * ((1.0 / (303)) - (1.0 / (273 + Tamb + tR))));
            return piT;
        }
    }
    #endregion
}
