/*
 * Estimates a relay failure rate as a per-type base value multiplied by six factors. These are
 * temperature, a per-type PIT_Relays multiplier, contact protection, cycle rate, contact count and
 * thermal cycling. ComputeFIT checks the mission profile, derives a ti-weighted mean ambient
 * temperature for CalculatePiT, and sums per-phase cycling terms through CalculatePiN.
 * CalculatePiP, CalculatePiY and CalculatePiC read the relay's electrical and mechanical inputs.
 * Because the factors multiply, any one of them being 0 makes the whole result 0. CalculatePiP
 * compares Type, Enclosure, PollutionLevel and AC_DC against literal numbers that match the
 * constants here.
 */
using System;


namespace SafeFitLib.IEC_62380
{
    public class IEC_62380_Relays
    {
        /// <summary>
        /// Type codes 0 to 8 are positions in L0_Relays and PIT_Relays and are the literals that
        /// CalculatePiP groups in pairs and one triple.
        /// </summary>
        public const Int32 MERCURY_WETTED_REED_LOW_POWER_MONOSTABLE = 0;
        public const Int32 MERCURY_WETTED_REED_LOW_POWER_BISTABLE_LACHING = 1;
        public const Int32 DRY_REED_LOW_POWER_MONOSTABLE = 2;
        public const Int32 DRY_REED_LOW_POWER_BISTABLE_LACHING = 3;
        public const Int32 ELECTROMECHANICAL_MINIATURE = 4;
        public const Int32 ELECTROMECHANICAL_THERMAL = 5;
        public const Int32 INDUSTRIAL = 6;
        public const Int32 HIGH_VOLTAGE_VACCUUM = 7;
        public const Int32 MERCURY_WETTED_POWER = 8;
        public const Int32 Max_Relays_Types = 9;

        /// <summary>
        /// Per-type multipliers stored in PIT_Relays. PIT_ELECTROMECHANICAL_THERMAL (10) is also
        /// used as a numeric threshold in CalculatePiY and CalculatePiP, so changing it moves those
        /// thresholds too.
        /// </summary>
        public const double PIT_MERCURY_WETTED_REED_LOW_POWER_MONOSTABLE = 1.0;
        public const double PIT_MERCURY_WETTED_REED_LOW_POWER_BISTABLE_LACHING = 5.0;
        public const double PIT_DRY_REED_LOW_POWER_MONOSTABLE = 1.0;
        public const double PIT_DRY_REED_LOW_POWER_BISTABLE_LACHING = 5.0;
        public const double PIT_ELECTROMECHANICAL_MINIATURE = 1.0;
        public const double PIT_ELECTROMECHANICAL_THERMAL = 10.0;
        public const double PIT_INDUSTRIAL = 2.5;
        public const double PIT_HIGH_VOLTAGE_VACCUUM = 2.5;
        public const double PIT_MERCURY_WETTED_POWER = 1.0;

        public const double L0_MERCURY_WETTED_REED_LOW_POWER_MONOSTABLE = 0.30;
        public const double L0_MERCURY_WETTED_REED_LOW_POWER_BISTABLE_LACHING = 0.30;
        public const double L0_DRY_REED_LOW_POWER_MONOSTABLE = 0.75;
        public const double L0_DRY_REED_LOW_POWER_BISTABLE_LACHING = 0.75;
        public const double L0_ELECTROMECHANICAL_MINIATURE = 1.50;
        public const double L0_ELECTROMECHACICAL_THERMAL = 1.50;
        public const double L0_INDUSTRIAL = 0.50;
        public const double L0_HIGH_VOLTAGE_VACCUUM = 0.50;
        public const double L0_MERCURY_WETTED_POWER = 0.50;


        /// <summary>
        /// Enclosure codes matched by value in CalculatePiP; 4 is checked only for types 6 to 8.
        /// </summary>
        public const Int32 HERMETICALLY_SEALED = 0;
        public const Int32 SEALED = 1; 
        public const Int32 DUST_PROTECTED  = 2;
        public const Int32 EXPOSED_CONTACT = 3; 
        public const Int32 MERCURY_WETTED = 4;

        /// <summary>
        /// PollutionLevel codes matched by value in CalculatePiP.
        /// </summary>
        public const Int32 LOW = 0;
        public const Int32 MODERATE =1;
        public const Int32 HIGH =2;

        /// <summary>
        /// AC_DC codes; for types 6 to 8, CalculatePiP uses a threshold of 300 for 0 and 50 for 1.
        /// </summary>
        public const Int32 AC = 0;
        public const Int32 DC = 1;

        public const Int32 A = 0;
        public const Int32 B = 1;
        public const Int32 C = 2;


        /// <summary>
        /// Entries must follow the Type code order, since ComputeFIT indexes this array and
        /// PIT_Relays with Type directly.
        /// </summary>
        private static readonly double[] L0_Relays = new double[] { L0_MERCURY_WETTED_REED_LOW_POWER_MONOSTABLE, L0_MERCURY_WETTED_REED_LOW_POWER_BISTABLE_LACHING, L0_DRY_REED_LOW_POWER_MONOSTABLE, L0_DRY_REED_LOW_POWER_BISTABLE_LACHING, L0_ELECTROMECHANICAL_MINIATURE,
        L0_ELECTROMECHACICAL_THERMAL, L0_INDUSTRIAL, L0_HIGH_VOLTAGE_VACCUUM, L0_MERCURY_WETTED_POWER };

        private static readonly double[] PIT_Relays = new double[] { PIT_MERCURY_WETTED_REED_LOW_POWER_MONOSTABLE, PIT_MERCURY_WETTED_REED_LOW_POWER_BISTABLE_LACHING, PIT_DRY_REED_LOW_POWER_MONOSTABLE ,
        PIT_DRY_REED_LOW_POWER_BISTABLE_LACHING, PIT_ELECTROMECHANICAL_MINIATURE, PIT_ELECTROMECHANICAL_THERMAL, PIT_INDUSTRIAL, PIT_HIGH_VOLTAGE_VACCUUM, PIT_MERCURY_WETTED_POWER};

        public static double ComputeFIT(Int32 Type, Int32 ActiveContacts, Int32 InverterContacts, double Vtransient, double Itransient, double CycleRate, Int32 Enclosure, Int32 PollutionLevel, Int32 AC_DC, double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant)
        {
            if ( ! Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            // CalculatePiP runs before any array lookup, so a Type outside 0 to 8 throws
            // ArgumentException there rather than an index exception.
            double PiP = CalculatePiP(Type, Vtransient, Itransient, CycleRate, Enclosure, PollutionLevel, AC_DC);

            double PiY = CalculatePiY(Type, CycleRate);

            double PiC = CalculatePiC(Type, ActiveContacts, InverterContacts);

            // Ti-weighted mean: Tamb [20, 40] with ti [1, 3] gives (20 + 120) / 4 = 35. A ti sum
            // of 0 turns this into 0/0, which is NaN in double arithmetic.
            double T = 0;
            double sumDurata = 0;
            for (Int32 i = 0; i < Tamb.Length; i++)
            {
                sumDurata += ti[i];
                T += Tamb[i]*ti[i];
            }
            T /= sumDurata;
            double PiT = CalculatePiT(T);

            double tSum = 0;
            // Dti and ni are read in step, so ni needs at least as many entries as Dti.
            for (Int32 i=0; i < Dti.Length; i++) {
                double pin = CalculatePiN(ni[i]);
                tSum += pin * Math.Pow(Dti[i], 0.68);
            }

            // PiN is 1 with no cycling phases and grows with each phase; one phase with ni 100 and
            // Dti 10 adds 0.0027 * 33.1 * 4.79 ≈ 0.43.
            double PiN = 1 + 0.0027 * tSum;

            double Lambda = L0_Relays[Type] * PiT * PIT_Relays[Type] * PiP * PiY * PiC * PiN;
            return Lambda;

        }

        /// <summary>
        /// Piecewise power law on ni: 100 gives 100^0.76 ≈ 33.1, and values above 8760 switch to
        /// 1.7 * ni^0.6.
        /// </summary>
        public static double CalculatePiN(double ni)
        {
            if (ni <= 8760.0)
            {
                return Math.Pow(ni, 0.76);
            }
            else
            {
                return 1.7 * Math.Pow(ni, 0.6);
            }
        }

        /// <summary>
        /// Adds a factor for active contacts and one for inverter contacts; counts not listed
        /// contribute 0. For example, 2 active and 1 inverter give 1.5 + 1.8 = 3.3.
        /// </summary>
        public static double CalculatePiC(Int32 Type, Int32 ActiveContacts, Int32 InverterContacts)
        {
            double piC_NA = 0;
            double piC_NI = 0;
            if (ActiveContacts == 0) { piC_NA = 0; }
            else if (ActiveContacts == 1) { piC_NA = 1.0; }
            else if (ActiveContacts == 2) { piC_NA = 1.5; }
            else if (ActiveContacts == 3) { piC_NA = 2.0; }
            else if (ActiveContacts == 4) { piC_NA = 2.5; }

            if (InverterContacts == 0) {piC_NI = 0; }
            else if (InverterContacts == 1) { piC_NI = 1.8; }
            else if (InverterContacts == 2) { piC_NI = 3.0; }
            else if (InverterContacts == 3) { piC_NI = 4.3; }
            else if (InverterContacts == 4) { piC_NI = 5.5; }
            else if (InverterContacts == 6) { piC_NI = 8.0; }

            return piC_NA + piC_NI;

        }

        /// <summary>
        /// A CycleRate up to 10 (the value of PIT_ELECTROMECHANICAL_THERMAL) gives 1; above it the
        /// factor is sqrt(CycleRate / 10), so 40 gives 2.
        /// </summary>
        public static double CalculatePiY(Int32 Type, double CycleRate)
        {
            double result = 0;
            
            if (CycleRate <= PIT_ELECTROMECHANICAL_THERMAL)
            {
                result = 1.0;
            }
            else
            {
                result = Math.Sqrt(CycleRate / PIT_ELECTROMECHANICAL_THERMAL);
            }

            return result;
        }

        /// <summary>
        /// Compares the load Vtransient * Itransient * piC with a threshold that depends on Type.
        /// Types 0 and 1 always give 1; types 2 and 3 give 2 at or below 1 and 1 above it. For
        /// types 4 and 5 (threshold 10) and types 6 to 8 (300 for AC, 50 for DC), a load at or
        /// below the threshold picks a value from Enclosure and PollutionLevel. Example: type 4
        /// with V 5, I 1 and CycleRate 0.5 gives a load of 2.5, which is within 10, and Enclosure 1
        /// with PollutionLevel 1 gives 3.
        /// </summary>
        public static double CalculatePiP(Int32 Type, double Vtransient, double Itransient, double CycleRate, Int32 Enclosure, Int32 PollutionLevel, Int32 AC_DC)
        {
            double result = 0;
            double piC = 0;

            // A rate below 0.2 maps to 0.1, a rate from 0.2 up to 1 is kept as is, and 1 or more
            // maps to 1.
            if (CycleRate < 0.2)
            {
                piC = 0.1;
            }
            else if ((0.2 <= CycleRate) && (CycleRate < 1))
            {
                piC = CycleRate;
            }
            else
            {
                piC = 1;
            }

            if ((Type == 0) || (Type == 1))
            {
                result = 1.0;
            }
            else if ((Type == 2) || (Type == 3))
            {
                if (Vtransient * Itransient * piC <= 1.0)
                {
                    result = 2.0;
                }
                else
                {
                    result = 1.0;
                }
            }
            else if ((Type == 4) || (Type == 5))
            {
                if (Vtransient * Itransient * piC <= PIT_ELECTROMECHANICAL_THERMAL)
                {
                    // Enclosure 0 ignores pollution; for Enclosures 1 to 3, pollution levels 0, 1
                    // and 2 give rising values, and any unlisted combination leaves result at 0.
                    if (Enclosure == 0)
                    {
                        result = 2;
                    }
                    else if (Enclosure == 1)
                    {
                        if (PollutionLevel == 0)
                        {
                            result = 2.5;
                        }
                        else if (PollutionLevel == 1)
                        {
                            result = 3;
                        }
                        else if (PollutionLevel == 2)
                        {
                            result = 10;
                        }
                    }
                    else if (Enclosure == 2)
                    {
                        if (PollutionLevel == 0)
                        {
                            result = 3;
                        }
                        else if (PollutionLevel == 1)
                        {
                            result = 5;
                        }
                        else if (PollutionLevel == 2)
                        {
                            result = 20;
                        }
                    }
                    else if (Enclosure == 3)
                    {
                        if (PollutionLevel == 0)
                        {
                            result = 5;
                        }
                        else if (PollutionLevel == 1)
                        {
                            result = 10;
                        }
                        else if (PollutionLevel == 2)
                        {
                            result = 40;
                        }
                    }
                }
                else
                {
                    // Above the threshold, types 4 and 5 give 1 whatever the enclosure.
                    result = 1;
                }
            }
            else if ((Type == 6) || (Type == 7) || (Type == 8))
            {
                if (AC_DC == 0)
                {
                    if (Vtransient * Itransient * piC <= 300)
                    {
                        // Enclosure 4 is a separate if ahead of the chain below; none of that
                        // chain's branches match 4, so result stays 1.
                        if (Enclosure == 4)
                        {
                            result = 1;
                        }
                        if (Enclosure == 0)
                        {
                            result = 2;
                        }
                        else if (Enclosure == 1)
                        {
                            if (PollutionLevel == 0)
                            {
                                result = 2.5;
                            }
                            else if (PollutionLevel == 1)
                            {
                                result = 3;
                            }
                            else if (PollutionLevel == 2)
                            {
                                result = 10;
                            }
                        }
                        else if (Enclosure == 2)
                        {
                            if (PollutionLevel == 0)
                            {
                                result = 3;
                            }
                            else if (PollutionLevel == 1)
                            {
                                result = 5;
                            }
                            else if (PollutionLevel == 2)
                            {
                                result = 20;
                            }
                        }
                        else if (Enclosure == 3)
                        {
                            if (PollutionLevel == 0)
                            {
                                result = 5;
                            }
                            else if (PollutionLevel == 1)
                            {
                                result = 10;
                            }
                            else if (PollutionLevel == 2)
                            {
                                result = 40;
                            }
                        }
                    }
                    else
                    {
                        // An AC load above 300 gives 10, whereas a DC load above 50 gives 1.
                        result = 10;
                    }
                }
                else if (AC_DC == 1)
                {
                    if (Vtransient*Itransient*piC <= 50)
                    {
                        if (Enclosure == 4)
                        {
                            result = 1;
                        }
                        if (Enclosure == 0)
                        {
                            result = 2;
                        }
                        else if (Enclosure == 1)
                        {
                            if (PollutionLevel == 0)
                            {
                                result = 2.5;
                            }
                            else if (PollutionLevel == 1)
                            {
                                result = 3;
                            }
                            else if (PollutionLevel == 2)
                            {
                                result = 10;
                            }
                        }
                        else if (Enclosure == 2)
                        {
                            if (PollutionLevel == 0)
                            {
                                result = 3;
                            }
                            else if (PollutionLevel == 1)
                            {
                                result = 5;
                            }
                            else if (PollutionLevel == 2)
                            {
                                result = 20;
                            }
                        }
                        else if (Enclosure == 3)
                        {
                            if (PollutionLevel == 0)
                            {
                                result = 5;
                            }
                            else if (PollutionLevel == 1)
                            {
                                result = 10;
                            }
                            else if (PollutionLevel == 2)
                            {
                                result = 40;
                            }
                        }
                    }
                    else
                    {
                        result = 1;
                    }
                }
            }
            else
            {
                // Any Type outside 0 to 8 throws, which also guards ComputeFIT's array lookups.
                throw new ArgumentException("Invalid Type value "+Type);
            }
            
            return result;
        }

        /// <summary>
        /// Equals 1 at Tamb 30 and rises with it; for example, 50 gives exp(1740 * (1/303 - 1/323))
        /// ≈ 1.43.
        /// </summary>
        public static double CalculatePiT(double Tamb)
        {
            const double T0 = 30.0;
            return Math.Exp(1740 * ((1.0 / (T0 + 273.0)) - (1 / (Tamb + 273.0))));
        }
       
    }

}
