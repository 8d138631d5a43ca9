/*
 * Looks up a protection device's failure rate as a fixed base value plus an environment-dependent
 * term, both taken from tables indexed by integer codes. ComputeFIT checks the mission profile but
 * uses none of its values in the result, so temperature and cycling do not change the answer.
 */
using System;


namespace SafeFitLib.IEC_62380
{
    public class IEC_62380_Protections
    {
        /// <summary>
        /// Device codes index both L0_Protections_Types and PII_Protections_Types, whose entries
        /// must stay in this order.
        /// </summary>
        public const Int32 DIODE_TVS_LOW_POWER = 0;
        public const Int32 DIODE_TRIGGER_TVS_LOW_POWER = 1;
        public const Int32 DIODE_TVS_HIGH_POWER = 2;
        public const Int32 DIODE_TRIGGER_TVS_HIGH_POWER = 3;
        public const Int32 THERMISTOR_PTC = 4;
        public const Int32 VARISTOR = 5;
        public const Int32 FUSE = 6;
        public const Int32 ARRESTOR_SOLID_STATE = 7;
        public const Int32 ARRESTOR_GAS_TUBE = 8;
        public const Int32 Max_Protections_Types = 9;

        public const double L0_DIODE_TVS_LOW_POWER = 2.3;
        public const double L0_DIODE_TRIGGER_TVS_LOW_POWER = 2.0;
        public const double L0_DIODE_TVS_HIGH_POWER = 0.7;
        public const double L0_DIODE_TRIGGER_TVS_HIGH_POWER = 3.0;
        public const double L0_THERMISTOR_PTC = 5.0;
        public const double L0_VARISTOR = 1.0;
        public const double L0_FUSE = 10.0;
        public const double L0_ARRESTOR_SOLID_STATE = 100.0;
        public const double L0_ARRESTOR_GAS_TUBE = 6000.0;

        /// <summary>
        /// Weight applied to the environment value; 0 for fuses and arrestors removes the
        /// environment term and leaves only the base rate.
        /// </summary>
        public const double PII_DIODE_TVS_LOW_POWER = 1.0;
        public const double PII_DIODE_TRIGGER_TVS_LOW_POWER = 1.0;
        public const double PII_DIODE_TVS_HIGH_POWER = 1.0;
        public const double PII_DIODE_TRIGGER_TVS_HIGH_POWER = 1.0;
        public const double PII_THERMISTOR_PTC = 1.0;
        public const double PII_VARISTOR = 1.0;
        public const double PII_FUSE = 0.0;
        public const double PII_ARRESTOR_SOLID_STATE = 0.0;
        public const double PII_ARRESTOR_GAS_TUBE = 0.0;

        private static readonly double[] L0_Protections_Types = new double[] { L0_DIODE_TVS_LOW_POWER, L0_DIODE_TRIGGER_TVS_LOW_POWER,  L0_DIODE_TVS_HIGH_POWER ,
        L0_DIODE_TRIGGER_TVS_HIGH_POWER, L0_THERMISTOR_PTC, L0_VARISTOR, L0_FUSE, L0_ARRESTOR_SOLID_STATE, L0_ARRESTOR_GAS_TUBE};


        private static readonly double[] PII_Protections_Types = new double[] { PII_DIODE_TVS_LOW_POWER, PII_DIODE_TRIGGER_TVS_LOW_POWER, PII_DIODE_TVS_HIGH_POWER ,
            PII_DIODE_TRIGGER_TVS_HIGH_POWER, PII_THERMISTOR_PTC, PII_VARISTOR, PII_FUSE, PII_ARRESTOR_SOLID_STATE, PII_ARRESTOR_GAS_TUBE};


        /// <summary>
        /// Environment codes index LEOS_Environment_Types in the same order.
        /// </summary>
        public const Int32 COMPUTER = 0;
        public const Int32 TELECOM_DWITCHING = 1;
        public const Int32 TELECOM_TRANSMITTING_ACCESS = 2;
        public const Int32 TELECOM_SUBSCRIBER = 3;
        public const Int32 RAILWAY_PAYPHONE = 4;
        public const Int32 CIVILIAN_AVIONICS = 5;
        public const Int32 VOTAGE_SUPPLY = 6;
        public const Int32 Max_Environment_Types = 7;

        public const double LEOS_COMPUTER = 10.0;
        public const double LEOS_TELECOM_DWITCHING = 15.0;
        public const double LEOS_TELECOM_TRANSMITTING_ACCESS = 40.0;
        public const double LEOS_TELECOM_SUBSCRIBER = 70.0;
        public const double LEOS_RAILWAY_PAYPHONE = 100.0;
        public const double LEOS_CIVILIAN_AVIONICS = 20;
        public const double LEOS_VOTAGE_SUPPLY = 40;

        private static readonly double[] LEOS_Environment_Types = new double[] { LEOS_COMPUTER, LEOS_TELECOM_DWITCHING, LEOS_TELECOM_TRANSMITTING_ACCESS,
        LEOS_TELECOM_SUBSCRIBER, LEOS_RAILWAY_PAYPHONE, LEOS_CIVILIAN_AVIONICS, LEOS_VOTAGE_SUPPLY};

        public static double ComputeFIT(Int32 Type, Int32 Environment, double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant)
        {

            // Returns NaN rather than throwing when the profile arrays fail
            // Helper.MissionProfileCheck.
            if ( ! Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            // The result is L0 + PII * LEOS: a varistor in COMPUTER gives 1 + 1 * 10 = 11, and a
            // fuse gives 10 in any environment. A Type outside 0 to 8 or an Environment outside 0
            // to 6 throws IndexOutOfRangeException.
            return L0_Protections_Types[Type] + PII_Protections_Types[Type] * LEOS_Environment_Types[Environment];
        }

    }
}
