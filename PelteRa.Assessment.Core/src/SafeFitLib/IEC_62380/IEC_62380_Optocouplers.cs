/*
 * Computes a failure rate for optocouplers from a mission profile as the sum of three terms: a
 * temperature term scaled by 2.2 and the isolation-voltage stress factor, a thermal-cycling term
 * scaled by 0.00275 and the package factor, and an electrical-overstress term from the
 * environment. ComputeFIT checks the profile with Helper.MissionProfileCheck and computes the
 * phase-independent factors once. Those factors come from small Calculate methods, which are array
 * lookups or closed-form expressions. It then loops over the phases. Every member is static and no
 * method writes to a field.
 */
using System;

namespace SafeFitLib.IEC_62380
{
    /// <summary>
    /// Represents IEC 62380 calculation for Optocouplers.
    /// Refer to section 6.8 for more details.
    /// </summary>
    public class IEC_62380_Optocouplers
    {
        /* Electrical Environment */
        public const int COMPUTER = 0;
        public const int TELECOM_SWITCHING = 1;
        public const int TELECOM_TRANSMITING_ACCESS = 2;
        public const int TELECOM_SUBSCRIBER = 3;
        public const int RAILWAY_PAYPHONE = 4;
        public const int CIVILIAN_AVIONICS = 5;
        public const int VOLTAGE_SUPPLY_CONVERTERS = 6;
        public const int NON_INTERFACE = 7;
        /// <summary>
        /// Environment codes index both PARAM_LEOS and PARAM_PII, so they must be 0 to 7.
        /// </summary>
        public const int Max_Protection_Interfaces = 8;

        /* Lambda ESO factors corresponding to various environments */
        public const double LEOS_COMPUTER = 10.0;
        public const double LEOS_TELECOM_SWITCHING = 15.0;
        public const double LEOS_TELECOM_TRANSMITING_ACCESS = 40.0;
        public const double LEOS_TELECOM_SUBSCRIBER = 70.0;
        public const double LEOS_RAILWAY_PAYPHONE = 100.0;
        public const double LEOS_CIVILIAN_AVIONICS = 20.0;
        public const double LEOS_VOLTAGE_SUPPLY_CONVERTERS = 40.0;
        public const double LEOS_NON_INTERFACE = 0.0;

        /// <summary>
        /// Entry k matches environment code k.
        /// </summary>
        private static readonly double[] PARAM_LEOS =
            new double[] { LEOS_COMPUTER,
                           LEOS_TELECOM_SWITCHING,
                           LEOS_TELECOM_TRANSMITING_ACCESS,
                           LEOS_TELECOM_SUBSCRIBER,
                           LEOS_RAILWAY_PAYPHONE,
                           LEOS_CIVILIAN_AVIONICS,
                           LEOS_VOLTAGE_SUPPLY_CONVERTERS,
                           LEOS_NON_INTERFACE
                         };

        /* Pii factors corresponding to various environments */
        public const double PII_COMPUTER = 1.0;
        public const double PII_TELECOM_SWITCHING = 1.0;
        public const double PII_TELECOM_TRANSMITING_ACCESS = 1.0;
        public const double PII_TELECOM_SUBSCRIBER = 1.0;
        public const double PII_RAILWAY_PAYPHONE = 1.0;
        public const double PII_CIVILIAN_AVIONICS = 1.0;
        public const double PII_VOLTAGE_SUPPLY_CONVERTERS = 1.0;
        /// <summary>
        /// PII_NON_INTERFACE and LEOS_NON_INTERFACE are both 0, so NON_INTERFACE removes the
        /// overstress term entirely.
        /// </summary>
        public const double PII_NON_INTERFACE = 0.0;

        private static readonly double[] PARAM_PII =
            new double[] { PII_COMPUTER,
                           PII_TELECOM_SWITCHING,
                           PII_TELECOM_TRANSMITING_ACCESS,
                           PII_TELECOM_SUBSCRIBER,
                           PII_RAILWAY_PAYPHONE,
                           PII_CIVILIAN_AVIONICS,
                           PII_VOLTAGE_SUPPLY_CONVERTERS,
                           PII_NON_INTERFACE
                         };

        /* Package types */
        public const int TO_18 = 0;
        public const int TO_39 = 1;
        public const int TO_92 = 2;
        public const int SOT_23 = 3;
        public const int SOT_143 = 4;
        public const int SOT_223 = 5;
        public const int SOT_323 = 6;
        public const int SOT_343 = 7;
        public const int SOT_346 = 8;
        public const int SOT_363 = 9;
        public const int SOT_457 = 10;
        public const int SOT_89 = 11;
        public const int SOT_32_TO_126 = 12;
        public const int SOT_82 = 13;
        public const int DPACK_SOT428 = 14;
        public const int D2PACK = 15;
        public const int TO_220 = 16;
        public const int TO_218_SOT_93 = 17;
        public const int TO_247 = 18;
        public const int ISOTOP = 19;
        public const int SOT_90B = 20;
        public const int SO_8 = 21;
        public const int DO_34_DO_204AG = 22;
        public const int DO_35_DO_204AH = 23;
        public const int DO_41_DO_204AL_glass = 24;
        public const int DO_41_DO_204AL_plastic = 25;
        public const int F_126 = 26;
        public const int micromelf = 27;
        public const int SOD_80_minimelf = 28;
        public const int melf = 29;
        public const int SOD_110 = 30;
        public const int SOD_123 = 31;
        public const int SOD_323 = 32;
        public const int SOD_523 = 33;
        public const int SMA = 34;
        public const int SMB_DO_214 = 35;
        public const int SMC_DO_215 = 36;
        public const int DO_220 = 37;
        public const int SOD_15 = 38;
        /// <summary>
        /// Package codes index PARAM_LB directly, so Package must be 0 to 38.
        /// </summary>
        public const int Max_Diodes_Packages = 39;

        /* LB package correction factors */
        public const double LB_TO_18 = 1.0;
        public const double LB_TO_39 = 2.0;
        public const double LB_TO_92 = 1.0;
        public const double LB_SOT_23 = 1.0;
        public const double LB_SOT_143 = 1.0;
        public const double LB_SOT_223 = 3.4;
        public const double LB_SOT_323 = 0.8;
        public const double LB_SOT_343 = 0.8;
        public const double LB_SOT_346 = 1.0;
        public const double LB_SOT_363 = 0.8;
        public const double LB_SOT_457 = 1.1;
        public const double LB_SOT_89 = 2.0;
        public const double LB_SOT_32_TO_126 = 5.3;
        public const double LB_SOT_82 = 5.3;
        public const double LB_DPACK_SOT428 = 5.1;
        public const double LB_D2PACK = 5.7;
        public const double LB_TO_220 = 5.7;
        public const double LB_TO_218_SOT_93 = 6.9;
        public const double LB_TO_247 = 6.9;
        public const double LB_ISOTOP = 20.0;
        public const double LB_SOT_90B = 4.1;
        public const double LB_SO_8 = 4.5;
        public const double LB_DO_34_DO_204AG = 2.5;
        public const double LB_DO_35_DO_204AH = 2.5;
        public const double LB_DO_41_DO_204AL_glass = 2.5;
        public const double LB_DO_41_DO_204AL_plastic = 1.0;
        public const double LB_F_126 = 1.0;
        public const double LB_micromelf = 2.5;
        public const double LB_SOD_80_minimelf = 2.5;
        public const double LB_melf = 5.0;
        public const double LB_SOD_110 = 0.8;
        public const double LB_SOD_123 = 1.0;
        public const double LB_SOD_323 = 0.7;
        public const double LB_SOD_523 = 0.5;
        public const double LB_SMA = 1.8;
        public const double LB_SMB_DO_214 = 2.4;
        public const double LB_SMC_DO_215 = 5.1;
        public const double LB_DO_220 = 5.7;
        public const double LB_SOD_15 = 5.1;

        /// <summary>
        /// Entry order must match the package codes above, 39 entries in all. Adding a package
        /// means adding its constant and its LB value, and inserting the value at the matching
        /// position in this array.
        /// </summary>
        private static readonly double[] PARAM_LB =
            new double[] { LB_TO_18,
                           LB_TO_39,
                           LB_TO_92,
                           LB_SOT_23,
                           LB_SOT_143,
                           LB_SOT_223,
                           LB_SOT_323,
                           LB_SOT_343,
                           LB_SOT_346,
                           LB_SOT_363,
                           LB_SOT_457,
                           LB_SOT_89,
                           LB_SOT_32_TO_126,
                           LB_SOT_82,
                           LB_DPACK_SOT428,
                           LB_D2PACK,
                           LB_TO_220,
                           LB_TO_218_SOT_93,
                           LB_TO_247,
                           LB_ISOTOP,
                           LB_SOT_90B,
                           LB_SO_8,
                           LB_DO_34_DO_204AG,
                           LB_DO_35_DO_204AH,
                           LB_DO_41_DO_204AL_glass,
                           LB_DO_41_DO_204AL_plastic,
                           LB_F_126,
                           LB_micromelf,
                           LB_SOD_80_minimelf,
                           LB_melf,
                           LB_SOD_110,
                           LB_SOD_123,
                           LB_SOD_323,
                           LB_SOD_523,
                           LB_SMA,
                           LB_SMB_DO_214,
                           LB_SMC_DO_215,
                           LB_DO_220,
                           LB_SOD_15};

        #region Compute Failure Rate
        public static double ComputeFIT(int Environment,
                                        int Package,
                                        double Vio,
                                        double VioRM,
                                        double P,
                                        double Rja,
                                        double[] Tamb,
                                        double[] ti,
                                        double[] Dti,
                                        double[] ni,
                                        bool[] dormant,
                                        double DtComp)
        {

            // On a failed check the caller gets NaN. The loops below index ti by Tamb.Length, and
            // ni and dormant by Dti.Length, so those arrays must be at least that long.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            // These five values depend only on the part, so they are computed once before the
            // phase loops.
            double piS = CalculatePiS(Vio, VioRM);
            double LB = CalculateLB(Package);
            double PiI = CalculatePiI(Environment);
            double lESO = CalculatelEOS(Environment);
            double Tj = CalculateTj(P, Rja, DtComp);

            double PiT_Sum = 0.0;
            for (int i = 0; i < Tamb.Length; i++)
            {
                // Tj is added to each phase's ambient, and CalculatePiT equals 1 when that sum is
                // 40 °C.
                double piT = CalculatePiT(Tamb[i] + Tj);
                PiT_Sum += piT * ti[i];
            }
            // The stress factor and the 2.2 coefficient are applied once to the duration-weighted
            // sum rather than inside the loop.
            PiT_Sum = 2.2 * piS * PiT_Sum;

            double dTi_Sum = 0.0;
            for (int i = 0; i < Dti.Length; i++)
            {
                double piN = CalculatePin(ni[i]);
                double dt;
                // Active phases add a third of Tj to the swing; dormant phases use Dti as given.
                if (!dormant[i])
                {
                    dt = Dti[i] + Tj / 3.0;
                }
                else
                {
                    dt = Dti[i];
                }
                dTi_Sum += piN * Math.Pow(dt, 0.68);
            }

            // The package factor LB scales the cycling sum, with coefficient 0.00275.
            dTi_Sum = 0.00275 * dTi_Sum * LB;

            double lambda_ESO = PiI * lESO;

            return PiT_Sum + dTi_Sum + lambda_ESO;
        }
        #endregion

        #region Tj calculation function
        /// <summary>
        /// Calculate Tj based on Rja, Power.
        /// </summary>
        /// <param name="P">Power Dissipation(W).</param>
        /// <param name="Rja">Thermal Resistance Junction-Ambient(°C/W).</param>
        /// <param name="DtComp">junction temperature(°C).</param>
        /// <returns>Tj value.</returns>

        public static double CalculateTj(double P,
                                         double Rja,
                                         double DtComp)
        {
            double Tj = 0.0;
            Tj = P * Rja;
            // Only a strictly positive DtComp replaces P × Rja; zero or a negative value keeps the
            // product, for example 0.2 W × 150 °C/W = 30.
            if (DtComp > 0.0)
            {
                Tj = DtComp;
            }
            return Tj;
        }
        #endregion

        #region PiS calculation function
        /// <summary>
        /// Turns the ratio Vio / VioRM into a stress factor: 1 up to 0.3, 100 above 0.5, and 10^(10
        /// × ratio − 3) in between. The middle formula meets both ends (0.3 gives 1, 0.5 gives
        /// 100), and a ratio of 0.4 gives 10. A zero VioRM makes the ratio infinite, giving 100;
        /// with Vio also 0 it is NaN, which fails both tests and yields NaN.
        /// </summary>
        public static double CalculatePiS(double Vio,
                                          double VioRM)
        {
            double Stress = Vio / VioRM;
            if (Stress <= 0.3)
            {
                Stress = 1.0;
            }
            else if (Stress > 0.5)
            {
                Stress = 100.0;
            }
            else
            {
                Stress = Math.Pow(10.0, 10.0 * Stress - 3.0);
            }
            return Stress;
        }
        #endregion

        #region PiT calculation function
        /// <summary>
        /// Takes an absolute junction temperature in °C and equals 1 at 40 °C (313 K); 60 °C gives
        /// exp(4640 × (1/313 − 1/333)) ≈ 2.44.
        /// </summary>
        public static double CalculatePiT(double tj)
        {
            return Math.Exp(4640 * ((1.0 / (313.0)) - (1.0 / (tj + 273.0))));
        }
        #endregion

        #region Pin calculation function
        /// <summary>
        /// Cycle-count factor: ni^0.76 up to 8760 cycles, and 1.7 × ni^0.6 above; 1000 cycles give
        /// about 190.6.
        /// </summary>
        public static double CalculatePin(double ni)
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
        #endregion

        #region PiI Calculation function
        /// <summary>
        /// Lookup by environment code: returns 1.0 for codes 0 to 6 and 0.0 for NON_INTERFACE, and
        /// throws IndexOutOfRangeException outside 0 to 7.
        /// </summary>
        public static double CalculatePiI(int ProtectionInterface)
        {
            return PARAM_PII[ProtectionInterface];
        }
        #endregion

        #region lambda(ESO) Calculation function
        /// <summary>
        /// Looks up the overstress base value by environment code, so the code must be 0 to 7.
        /// </summary>
        public static double CalculatelEOS(int ProtectionInterface)
        {
            return PARAM_LEOS[ProtectionInterface];
        }
        #endregion

        #region LB parameter Calculation function
        /// <summary>
        /// Looks up the package factor, so the code must be 0 to 38.
        /// </summary>
        public static double CalculateLB(int package)
        {
            return PARAM_LB[package];
        }
        #endregion
    }
}
