/*
 * Estimates a failure rate for an optoelectronic part. Type picks a family row and Subtype a
 * column in the L0 table. For passive and miscellaneous optics that base value is the result; for
 * the other families it is scaled by a time-weighted temperature factor. ComputeFIT checks the
 * mission profile, then asks CalculateTj for a temperature rise that depends only on Type, the
 * power inputs and an optional override. It adds that rise to each phase's ambient value and lets
 * CalculatePiT turn the sum into an exponential factor. The Type and Subtype constants double as
 * array indices, so they must stay aligned with the table's row and column order.
 */
using System;

namespace SafeFitLib.IEC_62380
{
    public class IEC_62380_Optoelectronics
    {
        /// <summary>
        /// Family codes; each value is a row index into L0_Optoelectronics_Types, so reordering
        /// them changes which base rate a caller gets.
        /// </summary>
        public const Int32 LED_MODULES = 0;
        public const Int32 LASER_MODULES = 1;
        public const Int32 PHOTODIODES_RX_MODULES_TELECOM = 2;
        public const Int32 PASSIVE_OPTIC = 3;
        public const Int32 MISCELLANEOUS_OPTIC = 4;
        public const Int32 Max_Optoelectronics_Types = 5;

        /// <summary>
        /// LED subtype codes, used as column indices into the LED row; Max_LED_Module_Types equals
        /// that row's length.
        /// </summary>
        public const Int32 EMITTER_DEL_WITHOUT_DRIVER = 0;
        public const Int32 EMITTER_DEL_WITH_DRIVER = 1;
        public const Int32 EMITTER_RECEIVER_DEL_PIN_WITH_DRIVER = 2;
        public const Int32 EMITTER_RECEIVER_DEL_APD_WITH_DRIVER = 3;
        public const Int32 Max_LED_Module_Types = 4;

        /// <summary>
        /// Base values indexed as [Type][Subtype]. The rows have 4, 8, 7, 14 and 9 entries,
        /// matching the Max_..._Types counts, and an index past a row's end throws
        /// IndexOutOfRangeException in ComputeFIT. The initializer can name constants declared
        /// further down because they are compile-time constants.
        /// </summary>
        private static readonly double[][] L0_Optoelectronics_Types = new double[5][] {
        // LED MODULES
            new double[] { L0_EMITTER_DEL_WITHOUT_DRIVER, L0_EMITTER_DEL_WITH_DRIVER, L0_EMITTER_RECEIVER_DEL_PIN_WITH_DRIVER, L0_EMITTER_RECEIVER_DEL_APD_WITH_DRIVER },
        // LASER MODULES
            new double[] { L0_ELEMENTARY_EMITTER_GaAlAs_GaAs, L0_ELEMENTARY_EMITTER_InGaAs_InP, L0_EMITTER_WITH_DRIVER_InGaAs_InP, L0_EMITTER_RECEIVER_PIN_InGaAs_InP, L0_INTEGRATED_MODULATOR_InGaAs_InP, L0_PUMP_LASER_LOW_POWER_InGaAs_InP, L0_PUMP_LASER_HIGH_POWER_InGaAs_InP, L0_PUMP_LASER_InGaAs_GaAs },
        // PHOTODIODES_RX_MODULES_TELECOM
            new double[] { L0_PIN_DIODE_SILICON, L0_PIN_DIODE_InGaAs, L0_APD_DIODE_SILICON, L0_APD_DIODE_GERMANIUM, L0_APD_DIODE_InGaAs, L0_PIN_MODULE_WITH_DRIVER, L0_APD_MODULE_WITH_DRIVER },
        // PASSIVE_OPTIC
            new double[] { L0_ATT_BULK, L0_ATT_FUSION_SPLICE_LESS10DB, L0_ATT_FUSION_SPLICE_MORE10DB, L0_ATT_PASTED_SPLICE, L0_FUSING_COUPLER_1TO2, L0_FUSING_COUPLER_1TON, L0_INTEGRATED_COUPLER, L0_MUX_DEMUX_FUSING_1TO2, L0_MUX_DEMUX_FUSING_1TON, L0_MUX_DEMUX_MICROOPTIC, L0_CONNECTORS, L0_JUMPER_CORD, L0_OPTICAL_FIBRE, L0_DOPED_OPTICAL_FIBRE },
        // MISCELLANEOUS_OPTIC
            new double[] { L0_LiNbO3_MODULATOR, L0_ISOLATOR, L0_ACCORDABLE_FILTER, L0_BRAGG_ARRAY_FILTER, L0_OPTICAL_COMMUTATOR_MIRROR, L0_OPTICAL_COMMUTATOR_PRISM, L0_VCSEL_840MM, L0_THERMOELECTRIC_COOLER, L0_THERMISTOR }
        };

        public const double L0_EMITTER_DEL_WITHOUT_DRIVER = 100.0;
        public const double L0_EMITTER_DEL_WITH_DRIVER = 130.0;
        public const double L0_EMITTER_RECEIVER_DEL_PIN_WITH_DRIVER = 180.0;
        public const double L0_EMITTER_RECEIVER_DEL_APD_WITH_DRIVER = 200.0;
        /// <summary>
        /// Laser subtype codes; their order must follow the laser row of the table, where
        /// GaAlAs_GaAs is column 0 and the GaAs pump laser is column 7.
        /// </summary>
        public const Int32 ELEMENTARY_EMITTER_GaAlAs_GaAs = 0;
        public const Int32 ELEMENTARY_EMITTER_InGaAs_InP = 1;
        public const Int32 EMITTER_WITH_DRIVER_InGaAs_InP = 2;
        public const Int32 EMITTER_RECEIVER_PIN_InGaAs_InP = 3;
        public const Int32 INTEGRATED_MODULATOR_InGaAs_InP = 4;
        public const Int32 PUMP_LASER_LOW_POWER_InGaAs_InP = 5;
        public const Int32 PUMP_LASER_HIGH_POWER_InGaAs_InP = 6;
        public const Int32 PUMP_LASER_InGaAs_GaAs = 7;
        public const Int32 Max_Laser_Module_Types = 8;

        public const double L0_ELEMENTARY_EMITTER_GaAlAs_GaAs = 3000.0;
        public const double L0_ELEMENTARY_EMITTER_InGaAs_InP = 40.0;
        public const double L0_EMITTER_WITH_DRIVER_InGaAs_InP = 60.0;
        public const double L0_EMITTER_RECEIVER_PIN_InGaAs_InP = 80.0;
        public const double L0_INTEGRATED_MODULATOR_InGaAs_InP = 100.0;
        public const double L0_PUMP_LASER_LOW_POWER_InGaAs_InP = 200.0;
        public const double L0_PUMP_LASER_HIGH_POWER_InGaAs_InP = 350.0;
        public const double L0_PUMP_LASER_InGaAs_GaAs = 300.0;

        public const Int32 PIN_DIODE_SILICON = 0;
        public const Int32 PIN_DIODE_InGaAs = 1;
        public const Int32 APD_DIODE_SILICON = 2;
        public const Int32 APD_DIODE_GERMANIUM = 3;
        public const Int32 APD_DIODE_InGaAs = 4;
        public const Int32 PIN_MODULE_WITH_DRIVER = 5;
        public const Int32 APD_MODULE_WITH_DRIVER = 6;
        public const Int32 Max_Photodiodes_Types = 7;

        public const double L0_PIN_DIODE_SILICON = 5.0;
        public const double L0_PIN_DIODE_InGaAs = 10.0;
        public const double L0_APD_DIODE_SILICON = 20.0;
        public const double L0_APD_DIODE_GERMANIUM = 40.0;
        public const double L0_APD_DIODE_InGaAs = 80.0;
        public const double L0_PIN_MODULE_WITH_DRIVER = 30.0;
        public const double L0_APD_MODULE_WITH_DRIVER = 100.0;

        public const Int32 ATT_BULK = 0;
        public const Int32 ATT_FUSION_SPLICE_LESS10DB = 1;
        public const Int32 ATT_FUSION_SPLICE_MORE10DB = 2;
        public const Int32 ATT_PASTED_SPLICE = 3;
        public const Int32 FUSING_COUPLER_1TO2 = 4;
        public const Int32 FUSING_COUPLER_1TON = 5;
        public const Int32 INTEGRATED_COUPLER = 6;
        public const Int32 MUX_DEMUX_FUSING_1TO2 = 7;
        public const Int32 MUX_DEMUX_FUSING_1TON = 8;
        public const Int32 MUX_DEMUX_MICROOPTIC = 9;
        public const Int32 CONNECTORS = 10;
        public const Int32 JUMPER_CORD = 11;
        public const Int32 OPTICAL_FIBRE = 12;
        public const Int32 DOPED_OPTICAL_FIBRE = 13;
        public const Int32 Max_PassiveOptics_Types = 14;

        public const double L0_ATT_BULK = 2.0;
        public const double L0_ATT_FUSION_SPLICE_LESS10DB = 2.0;
        public const double L0_ATT_FUSION_SPLICE_MORE10DB = 10.0;
        public const double L0_ATT_PASTED_SPLICE = 10.0;
        public const double L0_FUSING_COUPLER_1TO2 = 25.0;
        public const double L0_FUSING_COUPLER_1TON = 50.0;
        public const double L0_INTEGRATED_COUPLER = 60.0;
        public const double L0_MUX_DEMUX_FUSING_1TO2 = 25.0;
        public const double L0_MUX_DEMUX_FUSING_1TON = 50.0;
        public const double L0_MUX_DEMUX_MICROOPTIC = 60.0;
        public const double L0_CONNECTORS = 5.0;
        public const double L0_JUMPER_CORD = 10.0;
        public const double L0_OPTICAL_FIBRE = 500.0;
        public const double L0_DOPED_OPTICAL_FIBRE = 1.0;

        public const Int32 LiNbO3_MODULATOR = 0;
        public const Int32 ISOLATOR = 1;
        public const Int32 ACCORDABLE_FILTER = 2;
        public const Int32 BRAGG_ARRAY_FILTER = 3;
        public const Int32 OPTICAL_COMMUTATOR_MIRROR = 4;
        public const Int32 OPTICAL_COMMUTATOR_PRISM = 5;
        public const Int32 VCSEL_840MM = 6;
        public const Int32 THERMOELECTRIC_COOLER = 7;
        public const Int32 THERMISTOR = 8;
        public const Int32 Max_MiscOptics_Types = 9;

        public const double L0_LiNbO3_MODULATOR = 1000.0;
        public const double L0_ISOLATOR = 10.0;
        public const double L0_ACCORDABLE_FILTER = 330.0;
        public const double L0_BRAGG_ARRAY_FILTER = 15.0;
        public const double L0_OPTICAL_COMMUTATOR_MIRROR = 200.0;
        public const double L0_OPTICAL_COMMUTATOR_PRISM = 200.0;
        public const double L0_VCSEL_840MM = 300.0;
        public const double L0_THERMOELECTRIC_COOLER = 20.0;
        public const double L0_THERMISTOR = 0.34;

        /// <summary>
        /// Returns NaN instead of throwing when Helper.MissionProfileCheck rejects the arrays;
        /// otherwise Tamb drives the loop, and ti must have at least as many entries. Worked LED
        /// case: Power 0.1 and Rth 100 with no override give a rise of 10. With Tamb [40] and ti
        /// [1], T is 50 and PiT is exp(4060 * (1/343 - 1/323)) ≈ 0.48, so
        /// EMITTER_DEL_WITHOUT_DRIVER yields 100 * 0.48 ≈ 48.
        /// </summary>
        public static double ComputeFIT(Int32 Type, Int32 Subtype, double Power, double PowerOptical, double Rth, double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant, double DtComp)
        {
            if ( ! Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            // The rise is computed once and shared by every phase, so all phases sit the same
            // offset above their own ambient temperature.
            double Tj = CalculateTj(Type, Power, PowerOptical, Rth ,DtComp);
            double tSum = 0;
            // Only the three active families sum PiT weighted by ti; each ti acts as its phase's
            // weight, so a flat PiT of 1 with ti summing to 1 keeps the sum at 1.
            if (Type == LASER_MODULES || Type == LED_MODULES || Type == PHOTODIODES_RX_MODULES_TELECOM) {
                for (Int32 i = 0; i < Tamb.Length; i ++)
                {
                    double T = Tamb[i] + Tj;
                    double PiT = CalculatePiT(Type, Subtype, T);
                    tSum += PiT * ti[i];
                }
            } else {
                // Passive and miscellaneous optics skip the temperature sum; this value is not
                // read, because those families return L0 directly below.
                tSum = 1.0;
            }

            // Subtype is read in the context of Type, so the same number means a different part in
            // each row, and an out-of-range pair throws here.
            double L0 = L0_Optoelectronics_Types[Type][Subtype];
            double Lambda = 0;
            // These two families have no temperature dependence, so the result is just the base
            // value; for example, CONNECTORS gives 5.
            if (Type == PASSIVE_OPTIC || Type == MISCELLANEOUS_OPTIC) {
                Lambda = L0;
            } else {
                Lambda = L0 * tSum;
            }

            return Lambda;
        }

        /// <summary>
        /// Arrhenius-style factor with 4060 as the coefficient and temp shifted by 273. It equals 1
        /// when temp + 273 matches the reference denominator and grows with temp. LED uses 343 (1
        /// at temp 70) and GaAlAs_GaAs lasers use 318 (1 at 45); every other laser subtype, and
        /// photodiodes, use 303 (1 at 30). Passive and miscellaneous optics return 1, and an
        /// unknown Type returns 0.
        /// </summary>
        public static double CalculatePiT(Int32 Type, Int32 Subtype, double temp)
        {
            double PiT = 0;
            if (Type == LED_MODULES) {
                PiT = Math.Exp(4060 * ((1.0 / 343.0) - (1.0 / (temp + 273))));
            } else if (Type == LASER_MODULES) {
                if (Subtype == ELEMENTARY_EMITTER_GaAlAs_GaAs) {
                    PiT = Math.Exp(4060 * ((1.0 / 318.0) - (1.0 / (temp + 273))));
                } else if (Subtype == PUMP_LASER_InGaAs_GaAs) {
                    PiT = Math.Exp(4060 * ((1.0 / 303.0) - (1.0 / (temp + 273))));
                } else {
                    PiT = Math.Exp(4060 * ((1.0 / 303.0) - (1.0 / (temp + 273))));
                }
            } else if (Type == PHOTODIODES_RX_MODULES_TELECOM) {
                PiT = Math.Exp(4060 * ((1.0 / 303.0) - (1.0 / (temp + 273))));
            } else if (Type == PASSIVE_OPTIC) {
                PiT = 1.0;
            } else if (Type == MISCELLANEOUS_OPTIC) {
                PiT = 1.0;
            }
            return PiT;
        }

        /// <summary>
        /// Returns a temperature rise, not an absolute temperature; ComputeFIT adds it to each
        /// ambient value. LEDs use Power times Rth, while lasers use Power minus PowerOptical times
        /// Rth, so 1.0 and 0.3 with Rth 50 give 35. Every other family starts from 0.
        /// </summary>
        public static double CalculateTj(Int32 Type, double Power, double PowerOptical, double Rth, double DtComp)
        {
            double Tj = 0.0;
            if (Type == IEC_62380_Optoelectronics.LED_MODULES) {
                Tj = Power * Rth;
            } else if (Type == IEC_62380_Optoelectronics.LASER_MODULES) {
                Tj = (Power - PowerOptical) * Rth;
            } else if (Type == IEC_62380_Optoelectronics.PHOTODIODES_RX_MODULES_TELECOM)
            {
                Tj = 0.0;
            } else if (Type == IEC_62380_Optoelectronics.PASSIVE_OPTIC)
            {
                Tj = 0.0;
            }
            else if (Type == IEC_62380_Optoelectronics.MISCELLANEOUS_OPTIC)
            {
                Tj = 0.0;
            }
            else
            {
                Tj = 0.0;
            }
            
              // A positive DtComp replaces the computed rise for every family, including those
              // that would otherwise be 0; zero or a negative value keeps the computed rise.
              if (DtComp > 0) { Tj= DtComp; }
             
            return Tj;
        }

    }
}
