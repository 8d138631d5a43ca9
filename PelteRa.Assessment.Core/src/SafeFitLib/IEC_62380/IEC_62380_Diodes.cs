/*
 * Computes a diode failure rate in FIT as the sum of three terms. ComputeFIT first validates the
 * mission profile through Helper.MissionProfileCheck. It then looks up the base rate, use factor,
 * package factor and environment overstress values from the constant tables by integer code. A
 * powered term weights a temperature factor by each segment's timeshare, a cycling term sums
 * switching counts and period lengths across segments, and an interface term multiplies the two
 * environment values. CalculateTj supplies the temperature rise to both the powered and cycling
 * terms, so changing its rule moves both.
 */
using System;

namespace SafeFitLib.IEC_62380
{
    /// <summary>
    /// This class implements the model for Diodes from IEC TR62380
    /// </summary>
    public class IEC_62380_Diodes
    {
        /// <summary>
        /// Use codes, read only by CalculatePiU; their values 0 to 4 overlap the Type codes below
        /// but form a separate numbering passed in the Use argument.
        /// </summary>
        public const int THYRISTOR_TRIAC_PERMANENT_REV = 0;
        public const int THYRISTOR_TRIAC_OCASIONAL_REV = 1;
        public const int THYRISTOR_TRIAC_PERMANENT_FOR = 2;
        public const int THYRISTOR_TRIAC_OCASIONAL_FOR = 3;
        public const int OTHER_DIODES = 4;
        /// <summary>
        /// Type codes are indices into PARAM_L0, so each constant's value must equal its position
        /// in that array; low- and high-power variants of one diode kind get separate indices.
        /// </summary>
        public const int SILICON_DIODE_SIGNAL_LP = 0;
        public const int SILICON_DIODE_RECOVERY_RECTIFIER_LP = 1;
        public const int SILICON_DIODE_ZENER_LP = 2;
        public const int SILICON_DIODE_SUPRESOR_LP = 3;
        public const int SILICON_DIODE_SUPRESOR_TRIGER_LP = 4;
        public const int GALLIUM_ARSENIDE_LP = 5;
        public const int THYRISTOR_TRIAC_LP = 6;

        public const int SILICON_DIODE_RECOVERY_RECTIFIER_HP = 7;
        public const int SILICON_DIODE_ZENER_HP = 8;
        public const int SILICON_DIODE_SUPRESOR_HP = 9;
        public const int SILICON_DIODE_SUPRESOR_TRIGER_HP = 10;
        public const int GALLIUM_ARSENIDE_HP = 11;
        public const int THYRISTOR_TRIAC_HP = 12;

        /// <summary>
        /// Equals the length of PARAM_L0 (13); ComputeFIT does no range check, so a Type at or
        /// beyond it raises IndexOutOfRangeException.
        /// </summary>
        public const int Max_Types = 13;

        /// <summary>
        /// Base rates L0 per Type, multiplied by the use factor and the summed temperature factors
        /// in the powered term.
        /// </summary>
        public const double L0_SILICON_DIODE_SIGNAL_LP = 0.07;
        public const double L0_SILICON_DIODE_RECOVERY_RECTIFIER_LP = 0.1;
        public const double L0_SILICON_DIODE_ZENER_LP = 0.4;
        public const double L0_SILICON_DIODE_SUPRESOR_LP = 2.3;
        public const double L0_SILICON_DIODE_SUPRESOR_TRIGER_LP = 2.0;
        public const double L0_GALLIUM_ARSENIDE_LP = 0.3;
        public const double L0_THYRISTOR_TRIAC_LP = 1.0;

        public const double L0_SILICON_DIODE_RECOVERY_RECTIFIER_HP = 0.7;
        public const double L0_SILICON_DIODE_ZENER_HP = 0.7;
        public const double L0_SILICON_DIODE_SUPRESOR_HP = 0.7;
        public const double L0_SILICON_DIODE_SUPRESOR_TRIGER_HP = 3.0;
        public const double L0_GALLIUM_ARSENIDE_HP = 1.0;
        public const double L0_THYRISTOR_TRIAC_HP = 3.0;

        ///////////////////////////////////////////////////////////////////
        // TO PARAMETERS (temperature)
        public const int COMPUTER = 0;
        public const int TELECOM_SWITCHING = 1;
        public const int TELECOM_TRANSMITING_ACCESS = 2;
        public const int TELECOM_SUBSCRIBER = 3;
        public const int RAILWAY_PAYPHONE = 4;
        public const int CIVILIAN_AVIONICS = 5;
        public const int VOLTAGE_SUPPLY_CONVERTERS = 6;
        public const int OTHER_ENVIRONMENTS = 7;
        /// <summary>
        /// Environment codes 0 to 7 index both PARAM_LEOS and PARAM_PII, and OTHER_ENVIRONMENTS (7)
        /// is the only code for which CalculateTj uses P × Rja.
        /// </summary>
        public const int Max_Electrical_Environments = 8;

        /// <summary>
        /// Overstress rates per environment, in environment-code order; the final entry, reached by
        /// OTHER_ENVIRONMENTS, is 0.
        /// </summary>
        public const double LEOS_COMPUTER = 10.0;
        public const double LEOS_TELECOM_SWITCHING = 15.0;
        public const double LEOS_TELECOM_TRANSMITING_ACCESS = 40.0;
        public const double LEOS_TELECOM_SUBSCRIBER = 70.0;
        public const double LEOS_RAILWAY_PAYPHONE = 100.0;
        public const double LEOS_CIVILIAN_AVIONICS = 20.0;
        public const double LEOS_VOLTAGE_SUPPLY_CONVERTERS = 40.0;
        public const double LEOS_NON_INTERFACE = 0.0;

        /// <summary>
        /// Interface factors per environment; because the interface term is PII × LEOS and the
        /// final entry here is 0, OTHER_ENVIRONMENTS drops that term entirely.
        /// </summary>
        public const double PII_COMPUTER = 1.0;
        public const double PII_TELECOM_SWITCHING = 1.0;
        public const double PII_TELECOM_TRANSMITING_ACCESS = 1.0;
        public const double PII_TELECOM_SUBSCRIBER = 1.0;
        public const double PII_RAILWAY_PAYPHONE = 1.0;
        public const double PII_CIVILIAN_AVIONICS = 1.0;
        public const double PII_VOLTAGE_SUPPLY_CONVERTERS = 1.0;
        public const double PII_NON_INTERFACE = 0.0;

        /// <summary>
        /// The order here defines the Type numbering: position 0 is the low-power signal diode and
        /// position 12 the high-power thyristor/triac.
        /// </summary>
        private static readonly double[] PARAM_L0 = new[] {
			L0_SILICON_DIODE_SIGNAL_LP,
			L0_SILICON_DIODE_RECOVERY_RECTIFIER_LP,
			L0_SILICON_DIODE_ZENER_LP,
			L0_SILICON_DIODE_SUPRESOR_LP,
			L0_SILICON_DIODE_SUPRESOR_TRIGER_LP,
			L0_GALLIUM_ARSENIDE_LP,
			L0_THYRISTOR_TRIAC_LP,
			L0_SILICON_DIODE_RECOVERY_RECTIFIER_HP,
			L0_SILICON_DIODE_ZENER_HP,
			L0_SILICON_DIODE_SUPRESOR_HP,
			L0_SILICON_DIODE_SUPRESOR_TRIGER_HP,
			L0_GALLIUM_ARSENIDE_HP,
			L0_THYRISTOR_TRIAC_HP
		};

		/// <summary>
		/// Eight entries in environment-code order, read by CalculatelEOS.
		/// </summary>
		private static readonly double[] PARAM_LEOS = new[] {
			LEOS_COMPUTER,
            LEOS_TELECOM_SWITCHING,
            LEOS_TELECOM_TRANSMITING_ACCESS,
            LEOS_TELECOM_SUBSCRIBER,
            LEOS_RAILWAY_PAYPHONE,
            LEOS_CIVILIAN_AVIONICS,
            LEOS_VOLTAGE_SUPPLY_CONVERTERS,
            LEOS_NON_INTERFACE
        };

		/// <summary>
		/// Eight entries in the same order as PARAM_LEOS, read by CalculatePiI; the two arrays must
		/// stay aligned by environment code.
		/// </summary>
		private static readonly double[] PARAM_PII = new[] {
			PII_COMPUTER,
            PII_TELECOM_SWITCHING,
            PII_TELECOM_TRANSMITING_ACCESS,
            PII_TELECOM_SUBSCRIBER,
            PII_RAILWAY_PAYPHONE,
            PII_CIVILIAN_AVIONICS,
            PII_VOLTAGE_SUPPLY_CONVERTERS,
            PII_NON_INTERFACE
        };

        /////////////////////////////////////////////////////////////////
        // PACKAGES parameters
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
        /// Package codes 0 to 38 index PARAM_LB; Max_Packages matches its 39 entries, and a code
        /// outside that range throws IndexOutOfRangeException in CalculateLB.
        /// </summary>
        public const int Max_Packages = 39;

        /// <summary>
        /// Package factors L_B scale only the thermal-cycling term; for example ISOTOP's 20 makes
        /// that term 40 times what SOD_523's 0.5 gives.
        /// </summary>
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
        public const double LB_DO_41_DO_204AL_plastic = 1;
        public const double LB_F_126 = 1.0;
        public const double LB_micromelf = 2.5;
        public const double LB_SOD_80_minimelf = 2.5;
        public const double LB_melf = 5.0;
        public const double LB_SOD_110 = 0.8;
        public const double LB_SOD_123 = 1.0;
        public const double LB_SOD_323 = 0.7;
        public const double LB_SOD_523 = 0.5;
        public const double LB_SMA = 1.8;
        public const double LB_SMB_DO_214 =  2.4;
        public const double LB_SMC_DO_215 = 5.1;
        public const double LB_DO_220 = 5.7;
        public const double LB_SOD_15 = 5.1;


        /// <summary>
        /// Must list the LB constants in package-code order, since CalculateLB reads this array by
        /// position.
        /// </summary>
        private static readonly double[] PARAM_LB = new[] {
            LB_TO_18,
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
            LB_SOD_15
        };

        /// <summary>
        /// Calculates the FIT rate for the given parameters.
        /// This method implements the Diodes FIT model from IEC TR62380, combining the powered phases,
        /// the thermal cycling of the mission segments and the electrical overstress of the interface.
        /// </summary>
        /// <param name="Type">Diode type</param>
        /// <param name="Use">Diode Use</param>
        /// <param name="Environment">Diode environment</param>
        /// <param name="Package">Diode package</param>
        /// <param name="P">Power Dissipated [W]</param>
        /// <param name="Rja">Thermal resistance junction-ambient [Kelvin/Watt]</param>
        /// <param name="Tamb">work condition temperature</param>
        /// <param name="ti">Percentual timeshare </param>
        /// <param name="Dti">Timesharing activation period (h)</param>
        /// <param name="ni">Number of switch-on and off actions in the timesharing activation period</param>
        /// <param name="dormant">Indicates whether a mission segment is dormant or not</param>
        /// <param name="DtComp">Value for Delta Temperature</param>
        /// <returns>The diode FIT, NaN if mission profile is not valid</returns>
        public static double ComputeFIT(int Type, int Use, int Environment, int Package, double P, double Rja, double[] Tamb, double[] ti, double[] Dti, double[] ni, Boolean[] dormant, double DtComp)
        {
            // A rejected profile yields NaN rather than an exception. The dormant array must hold
            // at least Dti.Length entries, because the cycling loop indexes it with the same
            // counter.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni)) return Double.NaN;

            // All table lookups happen before any summing, so an out-of-range Type, Environment or
            // Package code throws here; Environment feeds both piI and leos.
            double piU = CalculatePiU(Use);
            double l0 = CalculateL0(Type);
            double piI = CalculatePiI(Environment);
            double leos = CalculatelEOS(Environment);
            double L_B = CalculateLB(Package);

            // Powered term: Σ piT(Tj + Tamb[i]) × ti[i] over the Tamb/ti segments, later scaled by
            // piU × l0; the ti values are used as given, with no normalisation.
            double powered_FIT = 0;
            for (int i = 0; i < Tamb.Length; i++)
            {
                // The rise from CalculateTj is the same for every segment, so segments differ only
                // in Tamb. With a rise of 0, Tamb 40 gives piT 1, and Tamb 50 gives exp(4640 ×
                // (1/313 − 1/323)) ≈ 1.58.
                double piT = CalculatePiT(CalculateTj(P, Rja, Environment, DtComp) + Tamb[i]);
                powered_FIT += piT * ti[i];
            }

            // Example: Type 0 (L0 0.07) with Use OTHER_DIODES (piU 1) and a single segment with ti
            // 1 at 50 °C gives 0.07 × 1.58 ≈ 0.11.
            powered_FIT = piU * l0 * powered_FIT;

            // Cycling term: over the Dti/ni segments, Σ PiN(ni) × effectiveDti^0.68, then scaled
            // by 0.00275 × L_B; this loop can have a different segment count from the powered
            // loop.
            double accumulated_dormant_time_FIT = 0;
            for (int i = 0; i < Dti.Length; i++)
            {
                double PiN = CalculatePiN(ni[i]);
                double effortiveDti = 0;
                // A segment not marked dormant lengthens its period by a third of the junction
                // rise, so Dti 10 with a rise of 30 becomes 20; a dormant segment keeps Dti
                // unchanged.
                if (!dormant[i])
                {
                    effortiveDti = CalculateTj(P, Rja, Environment, DtComp) / 3 + Dti[i];
                }
                else
                {
                    effortiveDti = Dti[i];
                }
                accumulated_dormant_time_FIT += PiN * Math.Pow(effortiveDti, 0.68);
            }
            // Example: one segment with ni 100 (PiN ≈ 33.1) and Dti 1 sums to 33.1; in an SOT_23
            // package (L_B 1) that becomes 0.00275 × 33.1 ≈ 0.091.
            accumulated_dormant_time_FIT = 0.00275 * accumulated_dormant_time_FIT * L_B;

            // Interface term PII × LEOS: 1 × 10 = 10 for COMPUTER, 1 × 100 = 100 for
            // RAILWAY_PAYPHONE, and 0 for OTHER_ENVIRONMENTS.
            double effect_interface_FIT = piI * leos;

            // The three terms are added, not multiplied, so an interface rate such as 10 can
            // outweigh powered and cycling terms of the size shown in the examples above.
            return powered_FIT + accumulated_dormant_time_FIT + effect_interface_FIT;
        }

        /// <summary>
        /// Switching-count factor: ni^0.76 up to 8760 actions and 1.7 × ni^0.6 above that. For ni
        /// 100 it gives 100^0.76 ≈ 33.1, while ni 0 gives 0, so that segment adds nothing to the
        /// cycling sum.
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
        /// <summary>
        /// Gives the temperature rise that the powered term adds to Tamb and the cycling term
        /// divides by 3. Only OTHER_ENVIRONMENTS derives it from P × Rja (for example 0.5 W × 100
        /// K/W = 50); every other environment starts at 0.
        /// </summary>
        public static double CalculateTj(double P, double Rja, int environment, double DtComp)
        {
            double Tj;
            if (environment != OTHER_ENVIRONMENTS)
            {
                Tj = 0;
            }
            else
            {
                Tj = P * Rja;
            }

            // A positive DtComp replaces the computed rise in every environment, while zero or a
            // negative value keeps it.
            if (DtComp > 0)
            {
                Tj = DtComp;
            }

            return Tj;
        }

        /// <summary>
        /// Use 0 yields 10, the value of LEOS_COMPUTER, and uses 1 to 4 yield 1. Any other value
        /// yields 0, which zeroes the powered term without raising an exception.
        /// </summary>
        public static double CalculatePiU(int Use)
        {
            double PiU;
            if (Use == THYRISTOR_TRIAC_PERMANENT_REV)
            {
                PiU = LEOS_COMPUTER;
            }
            else if (Use == THYRISTOR_TRIAC_OCASIONAL_REV)
            {
                PiU = 1;
            }
            else if (Use == THYRISTOR_TRIAC_PERMANENT_FOR)
            {
                PiU = 1;
            }
            else if (Use == THYRISTOR_TRIAC_OCASIONAL_FOR)
            {
                PiU = 1;
            }
            else if (Use == OTHER_DIODES)
            {
                PiU = 1;
            }
            else
            {
                PiU = 0;
            }
            return PiU;
        }
        /// <summary>
        /// Direct array lookup, so Type must lie in 0..12.
        /// </summary>
        public static double CalculateL0(int Type)
        {
            return PARAM_L0[Type];
        }
        /// <summary>
        /// Arrhenius-style factor exp(B × (1/(273+Tn) − 1/(273+temp))) with B 4640 and Tn 40: it
        /// equals 1 at 40 °C, rises above 1 when hotter and falls below 1 when cooler. Input is in
        /// °C, shifted by 273.
        /// </summary>
        public static double CalculatePiT(double temp)
        {
            double B = 4640;
            double Tn = 40;
            return Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + temp)));
        }
        /// <summary>
        /// The parameter is an environment code that indexes PARAM_PII.
        /// </summary>
        public static double CalculatePiI(int ProtectionInterface)
        {
            return PARAM_PII[ProtectionInterface];
        }
        /// <summary>
        /// The parameter is an environment code that indexes PARAM_LEOS.
        /// </summary>
        public static double CalculatelEOS(int ProtectionInterface)
        {
            return PARAM_LEOS[ProtectionInterface];
        }
        /// <summary>
        /// A package code in 0..38 indexes PARAM_LB.
        /// </summary>
        public static double CalculateLB(int package)
        {
            return PARAM_LB[package];
        }
    }
}
