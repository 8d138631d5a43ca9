using System;

namespace SafeFitLib.IEC_62380
{

    /// <summary>
    /// This class implements the model for Capacitors from IEC TR62380
    /// </summary>
    public class IEC_62380_Capacitors
    {
        /// <summary>
        /// Values 0..8 index PARAM1_Capacitors and PARAM2_Capacitors, so the order of these
        /// constants must match the order of those arrays.
        /// </summary>
        public const int FIXED_PLASTIC_PAPER_DIELECTRIC = 0;    // Fixed plastic or paper dielecric
        public const int FIXED_CERAMIC_DIELECTRIC_DEFINED_TEMP_COEF = 1;    // Fixed ceramic dieletric with guaranteed defined temperature coeficient or fixed mica (TCG, COG, NPO)
        public const int FIXED_CERAMIC_DIELECTRIC_NOT_DEFINED_TEMP_COEF = 2;    // Fixed ceramic dielectric without temperature coeficient or fixed mica (BMP, X7R, WURS,...)
        public const int TANTALUM_SOLID_ELECTROLITE = 3;    // Fixed tantalum with solid electrolyte or niobium oxide
        public const int ALUMINIUM_NON_SOLID_ELECTROLYTE = 4;   // Aluminium with non-solid electrolyte
        public const int ALUMINIUM_SOLID_ELECTROLYTE = 5;   // All other aluminium
        public const int ALUMINIUM_POLYMER_ELECTROLYTE = 6;    // Polymer aluminium
        public const int VARIABLE_CERAMIC_DISK = 7; // Variable ceramic disk
        public const int NTC = 8;   // NTC
        /// <summary>
        /// Count of capacitor types; a valid Type is 0..Max_Capacitors_Types-1, and nothing in
        /// ComputeFIT checks the range before indexing the arrays.
        /// </summary>
        public const int Max_Capacitors_Types = 9;

        public const double PARAM1_FIXED_PLASTIC_DIELECTRIC = 0.10;    // Fixed plastic or paper dielecric
        public const double PARAM1_FIXED_CERAMIC_DIELECTRIC_DEFINED_TEMP_COEF = 0.05;    // Fixed ceramic dieletric with guaranteed defined temperature coeficient or fixed mica (TCG, COG, NPO)
        public const double PARAM1_FIXED_CERAMIC_DIELECTRIC_NOT_DEFINED_TEMP_COEF = 0.15;    // Fixed ceramic dielectric without temperature coeficient or fixed mica (BMP, X7R, WURS,...)
        public const double PARAM1_TANTALUM_SOLID_ELECTROLITE = 0.40;    // Fixed tantalum with solid electrolyte or niobium oxide
        public const double PARAM1_ALUMINIUM_NON_SOLID_ELECTROLYTE = 1.3;   // Aluminium with non-solid electrolyte
        public const double PARAM1_ALUMINIUM_SOLID_ELECTROLYTE = 2.4;   // All other aluminium
        public const double PARAM1_ALUMINIUM_POLYMER_ELECTROLYTE = 0.6;    // Polymer aluminium
        public const double PARAM1_VARIABLE_CERAMIC_DISK = 0.160;
        public const double PARAM1_NTC = 3.00;

        public const double PARAM2_FIXED_PLASTIC_DIELECTRIC = 1.4;    // Fixed plastic or paper dielecric
        public const double PARAM2_FIXED_CERAMIC_DIELECTRIC_DEFINED_TEMP_COEF = 3.30;    // Fixed ceramic dieletric with guaranteed defined temperature coeficient or fixed mica (TCG, COG, NPO)
        public const double PARAM2_FIXED_CERAMIC_DIELECTRIC_NOT_DEFINED_TEMP_COEF = 3.30;    // Fixed ceramic dielectric without temperature coeficient or fixed mica (BMP, X7R, WURS,...)
        public const double PARAM2_TANTALUM_SOLID_ELECTROLITE = 3.80;    // Fixed tantalum with solid electrolyte or niobium oxide
        public const double PARAM2_ALUMINIUM_NON_SOLID_ELECTROLYTE = 1.4;   // Aluminium with non-solid electrolyte
        public const double PARAM2_ALUMINIUM_SOLID_ELECTROLYTE = 1.4;   // All other aluminium
        public const double PARAM2_ALUMINIUM_POLYMER_ELECTROLYTE = 1.4;    // Polymer aluminium
        public const double PARAM2_VARIABLE_CERAMIC_DISK = 3.30;
        public const double PARAM2_NTC = 2.70;

        /// <summary>
        /// Indexed directly by Type, so entries must stay in the same order as the type constants
        /// above; an out-of-range Type throws IndexOutOfRangeException.
        /// </summary>
        private static readonly double[] PARAM1_Capacitors = new[] {
            PARAM1_FIXED_PLASTIC_DIELECTRIC,
            PARAM1_FIXED_CERAMIC_DIELECTRIC_DEFINED_TEMP_COEF,
            PARAM1_FIXED_CERAMIC_DIELECTRIC_NOT_DEFINED_TEMP_COEF,
            PARAM1_TANTALUM_SOLID_ELECTROLITE,
            PARAM1_ALUMINIUM_NON_SOLID_ELECTROLYTE,
            PARAM1_ALUMINIUM_SOLID_ELECTROLYTE,
            PARAM1_ALUMINIUM_POLYMER_ELECTROLYTE,
            PARAM1_VARIABLE_CERAMIC_DISK, 
            PARAM1_NTC
        };

        /// <summary>
        /// Same ordering rule as PARAM1_Capacitors; PARAM2 scales only the switching (Dti/ni) term
        /// of the result.
        /// </summary>
        private static readonly double[] PARAM2_Capacitors = new[] {
            PARAM2_FIXED_PLASTIC_DIELECTRIC,
            PARAM2_FIXED_CERAMIC_DIELECTRIC_DEFINED_TEMP_COEF,
            PARAM2_FIXED_CERAMIC_DIELECTRIC_NOT_DEFINED_TEMP_COEF,
            PARAM2_TANTALUM_SOLID_ELECTROLITE,
            PARAM2_ALUMINIUM_NON_SOLID_ELECTROLYTE,
            PARAM2_ALUMINIUM_SOLID_ELECTROLYTE,
            PARAM2_ALUMINIUM_POLYMER_ELECTROLYTE,
            PARAM2_VARIABLE_CERAMIC_DISK, 
            PARAM2_NTC
        };


        /// <summary>
        /// Calculates the FIT rate for the given parameters.
        /// This method implements the Capacitors FIT model from IEC TR62380 in an iterative way, i.e., for each mission segment.
        /// For each mission segment, computes the pi_T value by calling the function CalculatePiT and multiply it by ti[i].
        /// This value is multiplied by PiA, given by CalculatePiA function.
        /// This value corresponds to the power on case FIT (powered_FIT).
        /// For each mission, calculates the Pi_N value, by calling CalculatePiN function.
        /// Then, calculates the sum to the entire mission (accumulated_dormant_time_FIT).
        /// Calculates the dormant case FIT (dormant_FIT) value, by multiplying PARAM2 by 0.001 by accumulated_dormant_time_FIT. 
        /// This method then sums the powered_FIT with dormant_FIT, multiples it by PARAM1 Capacitors Type and returns the result.
        /// </summary>
        /// <param name="Type">The Component type. Valid range : 0..Max_Capacitors_Types-1</param>
        /// <param name="Tamb">Ambient temperature</param>
        /// <param name="ti">Percentual timeshare </param>
        /// <param name="Dti">Timesharing activation period (h)</param>
        /// <param name="ni">Number of switch-on and off actions in the timesharing activation period</param>
        /// <param name="dormant">Indicates whether a mission segment is dormant or not</param>
        /// <param name="DtComp">Delta temperature in capacitor calc</param>
        /// <param name="Vpeak_app">Vpeak_app in capacitors calc</param>
        /// <param name="Vmax_rat">Vmax_rat in capacitors calc</param>
        /// <param name="Vrip_app">Vrip_app in capacitors calc</param>
        /// <param name="Vrip_rat">Vrip_rat in capacitors calc</param>
        /// <returns>The Capacitors FIT value, NaN if mission profile is not valid</returns>
        public static double ComputeFIT(int Type, double[] Tamb, double[] ti, double[] Dti, double[] ni, Boolean[] dormant, double DtComp, double Vpeak_app, double Vmax_rat, double Vrip_app, double Vrip_rat)
        {
            // An invalid profile yields NaN rather than an exception; dormant is not checked here,
            // so it must be non-null and at least as long as Dti.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni)) return Double.NaN;

            // Tc and PiA depend only on the part, not on the segment, so they are computed once
            // outside the loops.
            double Tc = CalculateTc(Type, DtComp, Vrip_app, Vrip_rat);
            double PiA = CalculatePiA(Type, Vpeak_app, Vmax_rat);

            double accumulated_powered_FIT = 0;
            // Tamb and ti have equal length (checked above); each segment's Pi_T is weighted by
            // its time share, e.g. shares 0.5 and 0.5 give the plain mean of the two Pi_T values.
            for (int i = 0; i < Tamb.Length; i++)
            {
                // The part temperature is the segment's ambient raised by Tc.
                double PitTrans = CalculatePiT(Type, (Tamb[i] + Tc));
                accumulated_powered_FIT += PitTrans * ti[i];
            }

            double accumulated_dormant_time_FIT = 0;
            // Dti and ni have equal length (checked above) but may differ in length from Tamb and
            // ti.
            for (int j = 0; j < Dti.Length; j++)
            {
                double PiN = CalculatePiN(ni[j]);
                double effortiveDti = 0;
                // Powered segments add a third of the temperature rise Tc to the cycling
                // amplitude; dormant ones use Dti alone. For Tc = 20 and Dti = 10, the powered
                // amplitude is 10 + 20/3 ≈ 16.67.
                if (!dormant[j])
                {
                    effortiveDti = Dti[j] + Tc / 3;
                }
                else
                {
                    effortiveDti = Dti[j];
                }
                // The 0.68 power of a negative amplitude gives NaN, which spreads into the result.
                accumulated_dormant_time_FIT += PiN * Math.Pow(effortiveDti, 0.68);
            }

            // Result = PARAM1 × (PiA × Σ Pi_T·ti + PARAM2 × 0.001 × Σ Pi_N·ΔT^0.68). For plastic
            // film (0.10, 1.4) with Σ Pi_T·ti = 1, PiA = 1 and a switching sum of 100, this is
            // 0.10 × (1 + 0.14) = 0.114.
            return PARAM1_Capacitors[Type] * (accumulated_powered_FIT * PiA + PARAM2_Capacitors[Type] * 0.001 * accumulated_dormant_time_FIT);
        }

        /// <summary>
        /// Returns the temperature rise over ambient; a positive DtComp overrides the computed
        /// value, and zero or a negative value keeps it.
        /// </summary>
        public static double CalculateTc(int Type, double DtComp, double Vrip_app, double Vrip_rat)
        {
            double Tc = 0;
            if (Type == ALUMINIUM_NON_SOLID_ELECTROLYTE)
            {
                // Only non-solid aluminium gets a ripple-driven rise: 20 times
                // (Vrip_app/Vrip_rat)². A ratio of 1 gives 20, and a ratio of 0 gives 0. A zero
                // Vrip_rat makes the ratio infinite or NaN.
                Tc = 20 * Math.Pow(Vrip_app / Vrip_rat, 2);
            }

            // Typical value for the rise of temperature due to internal losses for capacitors without users information
            if (DtComp > 0)
            {
                Tc = DtComp;
            }
            return Tc;
        }

        /// <summary>
        /// Calculates the Pi_N value for capacitors.
        /// </summary>
        /// <param name="ni">Power-on and off actions</param>
        /// <returns>The upsilon_N value for capacitors</returns>
        public static double CalculatePiN(double ni)
        {
            double Pi_N; // pi_n
            if (ni <= 8760)
            {
                Pi_N = Math.Pow(ni, 0.76);
            }
            else
            {
                Pi_N = 1.7 * Math.Pow(ni, PARAM1_ALUMINIUM_POLYMER_ELECTROLYTE);
            }
            return Pi_N;
        }

        /// <summary>
        /// Calculates the Pi_A value for capacitors.
        /// </summary>
        /// <param name="Type"></param>
        /// <param name="Vpeak_app">Vpeak_app</param>
        /// <param name="Vmax_rat">Vmax_rat</param>
        /// <returns>The PiA value</returns>
        public static double CalculatePiA(int Type, double Vpeak_app, double Vmax_rat)
        {
            double PiA;

            if (Type == ALUMINIUM_NON_SOLID_ELECTROLYTE)
            {
                double r1 = Vpeak_app / Vmax_rat;

                // A NaN ratio, as from 0/0, fails every comparison and falls through to 10.
                if (r1 <= 1.5)
                {
                    PiA = 1;
                }
                else if (r1 > 1.5 && r1 <= 2)
                {
                    PiA = 3;
                }
                else if (r1 > 2 && r1 <= 3)
                {
                    PiA = 10;
                }
                else
                {
                    PiA = 10;   // Not specified in the standard
                }
            }
            else
            {
                PiA = 1;
            }
            return PiA;
        }

        /// <summary>
        /// Calculates the Pi_T value for capacitors.
        /// This method receives the temperature and computes the Pi_T value based on the Capacitors type.
        /// </summary>
        /// <param name="type">Capacitors type</param>
        /// <param name="Tamb">Temperature</param>
        /// <returns>Pi_T value</returns>
        public static double CalculatePiT(int type, double Tamb)
        {
            double PIT, B, Tn;
            PIT = 0;
            switch (type)
            {
                case FIXED_PLASTIC_PAPER_DIELECTRIC:     // Fixed plastic or paper dielecric
                    B = 2900;
                    Tn = 0;
                    // Uses a literal reference temperature of 30 instead of Tn, so the assigned Tn
                    // of 0 does not take part.
                    PIT = Math.Exp(B * (1 / (273.0 + 30) - 1 / (273.0 + Tamb)));
                    break;
                case FIXED_CERAMIC_DIELECTRIC_DEFINED_TEMP_COEF:     // Fixed ceramic dieletric with guaranteed defined temperature coeficient or fixed mica (TCG, COG, NPO)
                    B = 1160;
                    Tn = 30;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
                case FIXED_CERAMIC_DIELECTRIC_NOT_DEFINED_TEMP_COEF:     // Fixed ceramic dielectric without temperature coeficient or fixed mica (BMP, X7R, WURS,...)
                    B = 1160;
                    Tn = 30;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
                case TANTALUM_SOLID_ELECTROLITE:     // Fixed tantalum with solid electrolyte or niobium oxide
                    B = 1740;
                    Tn = 30;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
                case ALUMINIUM_NON_SOLID_ELECTROLYTE:   // Aluminium with non-solid electrolyte
                    B = 4640;
                    Tn = 40;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
                case ALUMINIUM_SOLID_ELECTROLYTE:   // All other aluminium
                    B = 1740;
                    Tn = 40;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
                case ALUMINIUM_POLYMER_ELECTROLYTE:     // Polymer aluminium
                    B = 1740;
                    Tn = 40;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
                case VARIABLE_CERAMIC_DISK:
                    B = 1740;
                    Tn = 30;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
                case NTC:
                    B = 1160;
                    Tn = 30;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
                // B = 0 makes the factor exactly 1 for any temperature, so an unknown type passed
                // directly gets no temperature dependence.
                default:
                    B = 0;
                    Tn = 30;
                    PIT = Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
                    break;
            }

            return PIT; ;
        }
    }
}
