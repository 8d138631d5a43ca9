/*
 * Estimates a resistor failure rate from a temperature term and a thermal-cycling term, each
 * scaled by per-type parameters held in two arrays indexed by the Type code. ComputeFIT checks the
 * mission profile and asks CalculateTr for the resistor's temperature rise, which it adds to each
 * phase's ambient value for CalculatePiT. For non-dormant phases it widens the cycling amplitude
 * through CalculateDeltaTi before CalculatePiN weights them. A positive DtComp overrides the
 * computed rise everywhere it is used.
 */
using System;


namespace SafeFitLib.IEC_62380
{
    public class IEC_62380_Resistors
    {
        /// <summary>
        /// Type codes 0 to 7 index PARAM1_Resistors and PARAM2_Resistors, so their order must
        /// match.
        /// </summary>
        public const Int32 Fixed_low_dissipation_film = 0;
        public const Int32 Hot_molded_carbon_fixed = 1;
        public const Int32 Fixed_high_dissipation_film = 2;
        public const Int32 Low_dissipation_wirewound = 3;
        public const Int32 High_dissipation_wirewound = 4;
        public const Int32 Surface_mounting_resistors_and_arrays = 5;
        public const Int32 Potentiometers = 6;
        public const Int32 Thermistor_NTC = 7;
        public const Int32 Max_Resistor_Types = 8;

        public const double PARAM1_Fixed_low_dissipation_film = 0.1;
        public const double PARAM1_Hot_molded_carbon_fixed = 0.5;
        public const double PARAM1_Fixed_high_dissipation_film = 0.4;
        public const double PARAM1_Low_dissipation_wirewound = 0.3;
        public const double PARAM1_High_dissipation_wirewound = 0.4;
        public const double PARAM1_Surface_mounting_resistors_and_arrays = 0.01;
        public const double PARAM1_Potentiometers = 0.3;
        public const double PARAM1_Thermistor_NTC = 3.0;

        public const double PARAM2_Fixed_low_dissipation_film = 1.4;
        public const double PARAM2_Hot_molded_carbon_fixed = 1.4;
        public const double PARAM2_Fixed_high_dissipation_film = 1.4;
        public const double PARAM2_Low_dissipation_wirewound = 1.4;
        public const double PARAM2_High_dissipation_wirewound = 1.4;
        public const double PARAM2_Surface_mounting_resistors_and_arrays = 3.3;
        public const double PARAM2_Potentiometers = 1.2;
        public const double PARAM2_Thermistor_NTC = 2.7;

        private static readonly double[] PARAM1_Resistors = new double[] { PARAM1_Fixed_low_dissipation_film, PARAM1_Hot_molded_carbon_fixed,  PARAM1_Fixed_high_dissipation_film ,
        PARAM1_Low_dissipation_wirewound, PARAM1_High_dissipation_wirewound, PARAM1_Surface_mounting_resistors_and_arrays, PARAM1_Potentiometers, PARAM1_Thermistor_NTC};


        private static readonly double[] PARAM2_Resistors = new double[] { PARAM2_Fixed_low_dissipation_film, PARAM2_Hot_molded_carbon_fixed, PARAM2_Fixed_high_dissipation_film ,
       PARAM2_Low_dissipation_wirewound, PARAM2_High_dissipation_wirewound, PARAM2_Surface_mounting_resistors_and_arrays, PARAM2_Potentiometers, PARAM2_Thermistor_NTC};

        public static double ComputeFIT(Int32 Type, double OperatingPower, double RatingPower, Int32 MaxTemp, Int32 ArrayCount, Int32 AnnualTurns, double Rp, double Rl, double V, double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant, double DtComp)
        {
            if ( ! Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            // CalculateTr throws ArgumentException for a Type outside 0 to 7 before any array is
            // indexed.
            double tR = CalculateTr(Type, OperatingPower, RatingPower, MaxTemp, Rp, Rl, V,DtComp);

            double tSumT = 0.0;
            for (Int32 i = 0; i < Tamb.Length; i++)
            {
                double T = Tamb[i] +tR;
                double pit = CalculatePiT(Type, T);
                tSumT += pit * ti[i];
            }

            double tSumPiN = 0.0;
            for (Int32 i = 0; i < Dti.Length; i++)
            {
                double pin = CalculatePiN(ni[i]);
                double DtIi;
                // Dormant phases keep their profile amplitude, while active ones may gain part of
                // the self-heating rise; dormant is indexed alongside Dti, so it needs at least as
                // many entries.
                if (! dormant[i]) {
                    DtIi = CalculateDeltaTi(Type, Dti[i], tR);
                } else {
                    DtIi = Dti[i];
                }
                tSumPiN += pin * Math.Pow(DtIi, 0.68);
            }
            // Surface-mount arrays scale by the square root of ArrayCount (4 elements give 2),
            // potentiometers turned at most 10 times a year get 0.2, and all other types get 1.
            double piA;
            if (Type == Surface_mounting_resistors_and_arrays) {
                piA = Math.Sqrt(ArrayCount);
            } else if ((Type == Potentiometers)) {
                if (AnnualTurns <= 10) {
                    piA = 0.2;
                } else {
                    piA = 1.0;
                }
            } else {
                piA = 1.0;
            }


            // Example: Fixed_low_dissipation_film with tSumT 1, piA 1 and tSumPiN 100 gives 0.1 *
            // (1 + 1.4 * 0.001 * 100) = 0.114.
            double Lambda = PARAM1_Resistors[Type] * (tSumT * piA + PARAM2_Resistors[Type] * 0.001 * tSumPiN);
            return Lambda;
        }

        public static double CalculatePiN(double ni)
        {
            if (ni <= 8760.0)
            {
                return Math.Pow(ni, 0.76);
            }
            else {
                return 1.7 * Math.Pow(ni, 0.6);
            }
        }

        /// <summary>
        /// Only the high-dissipation film and wirewound types, and any unlisted Type, add a third
        /// of the rise; Dti 20 with tR 30 gives 30. The other types return Dti unchanged.
        /// </summary>
        public static double CalculateDeltaTi (Int32 Type, double Dti, double tR)
        {
            double result = 0;
            if (Type == Fixed_low_dissipation_film) {
                result = Dti;
            } else if (Type == Hot_molded_carbon_fixed) {
                result = Dti;
            } else if ((Type == Fixed_high_dissipation_film)) {
                result = Dti + tR / 3;
            } else if (Type == Low_dissipation_wirewound) {
                result = Dti;
            } else if (Type == High_dissipation_wirewound) {
                result = Dti + tR / 3;
            } else if ((Type == Surface_mounting_resistors_and_arrays)) {
                result = Dti;
            } else if (Type == Potentiometers) {
                result = Dti;
            } else if (Type == Thermistor_NTC) {
                result = Dti;
            } else {
                result = Dti + tR / 3;
            }

            return result;
        }
        /// <summary>
        /// Both branches equal 1 at temp 30; NTC thermistors use the smaller coefficient 1160, so
        /// their factor rises more slowly with temperature.
        /// </summary>
        public static double CalculatePiT(Int32 Type, double temp)
        {
            double result = 0;
            if (Type == Thermistor_NTC) {
                result = Math.Exp(1160 * ((1.0 / (273 + 30)) - (1.0/ (temp + 273))));
            } else {
                result = Math.Exp(1740 * ((1.0 / (273 + 30)) - (1.0 / (temp + 273))));
            }

            return result;

        }

        /// <summary>
        /// The rise is proportional to the operating-to-rated power ratio: a low-dissipation film
        /// at half its rating gives 85 * 0.5 = 42.5. MaxTemp picks between two slopes for carbon,
        /// surface-mount and potentiometer parts. A RatingPower of 0 makes the ratio infinite or
        /// NaN.
        /// </summary>
        public static double CalculateTr(Int32 Type, double OperatingPower, double RatingPower, Int32 MaxTemp, double Rp, double Rl, double V, double DtComp)
        {
            double result = 0;
            double PrPnom = OperatingPower / RatingPower;

            if (Type == Fixed_low_dissipation_film) {
                result = 85 * PrPnom;
            } else if (Type == Hot_molded_carbon_fixed) {
                if (MaxTemp <= 130) {
                    result = 60 * PrPnom;
                } else {
                    result = 80 * PrPnom;
                }
            } else if ((Type == Fixed_high_dissipation_film)) {
                result = 130 * PrPnom;
            } else if (Type == Low_dissipation_wirewound) {
                result = 30 * PrPnom;
            } else if (Type == High_dissipation_wirewound) {
                result = 130 * PrPnom;
            } else if ((Type == Surface_mounting_resistors_and_arrays)) {
                if (MaxTemp <= 125) {
                    result = 55 * PrPnom;
                } else {
                    result = 85 * PrPnom;
                }
            } else if (Type == Potentiometers) {
                // The potentiometer rise comes from V * V / Rp, scaled by alpha and divided by
                // RatingPower; with Rl equal to Rp, alpha is 1 + 0.5 * (0.25 + 1) = 1.625.
                double alpha = 1 + 0.5 * (Rp * Rp / (4.0 * Rl * Rl) + Rp / Rl);

                if (MaxTemp <= 125) {
                    result = 55 * V * V / Rp * alpha / RatingPower;
                } else {
                    result = 70 * V * V / Rp * alpha / RatingPower;
                }
            } else if (Type == Thermistor_NTC) {
                result = 0;
            } else {
                throw new ArgumentException();
            }

            // A positive DtComp replaces the rise for every type, including the thermistor's 0.
            if (DtComp > 0) { result = DtComp; }
                
            return result;

        }

    }
}
