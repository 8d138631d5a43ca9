/*
 * Computes a failure rate for a standard MOS integrated circuit from a mission profile, using
 * factor tables held in static arrays that are indexed by the int codes declared alongside them.
 * ComputeFIT first checks the profile with Helper.MissionProfileCheck and returns NaN if the check
 * fails. It then calls CalculatePiA, CalculatePiI, CalculateTj and CalculateLambda3 once, and
 * CalculatePiT and CalculatePiN once per profile phase. The result is the sum of a temperature
 * term weighted by phase durations, a thermal-cycling term scaled by package and substrate
 * mismatch, and an electrical-overstress term chosen by environment. Every member is static and no
 * method writes to a field.
 */
using System;

namespace SafeFitLib.IEC_62380
{
    #region Integrated Circuits MOS (Standard)
    /// <summary>
    /// Represents IEC 62380 calculation for Integrated Circuits (MOS) standard type.
    /// Refer to section 6.2 for more details.
    /// </summary>
    public class IEC_62380_ICs_MOS_Standard
    {
        /* Integrated Circuits types*/
        public const int DIGITAL_MCU_DSP = 0;
        public const int LINEAR = 1;
        public const int DIGITAL_LINEAR = 2;
        public const int ROM = 3;
        public const int DRAM_VIDEORAM_AUDIORAM = 4;
        public const int HIGH_SPEED_SRAM_FIFO = 5;
        public const int LOW_CONSUMPTION_SRAM = 6;
        public const int DOUBLE_ACCESS_SRAM = 7;
        public const int EPROM_UVPROM_REPROM = 8;
        public const int OTP = 9;
        public const int FLASH = 10;
        public const int EEPROM_FLASH_EEPROM = 11;
        /// <summary>
        /// Equals the number of type codes, 0 to 11. Type must lie in that range because it indexes
        /// PARAM1_ICs_MOS_Standard and PARAM2_ICs_MOS_Standard directly, and an out-of-range value
        /// throws IndexOutOfRangeException.
        /// </summary>
        public const int Max_ICs_MOS_Standard_Types = 12;

        /* Integrated Circuits parameters */
        public const double PARAM1_DIGITAL_MCU_DSP = 3.4e-6;
        public const double PARAM1_LINEAR = 1.0e-2;
        public const double PARAM1_DIGITAL_LINEAR = 2.7e-4;
        public const double PARAM1_ROM = 1.7e-7;
        public const double PARAM1_DRAM_VIDEORAM_AUDIORAM = 1.0e-7;
        public const double PARAM1_HIGH_SPEED_SRAM_FIFO = 1.0e-7;
        public const double PARAM1_LOW_CONSUMPTION_SRAM = 1.0e-7;
        public const double PARAM1_DOUBLE_ACCESS_SRAM = 1.0e-7;
        public const double PARAM1_EPROM_UVPROM_REPROM = 2.6e-7;
        public const double PARAM1_OTP = 2.6e-7;
        public const double PARAM1_FLASH = 2.6e-7;
        public const double PARAM1_EEPROM_FLASH_EEPROM = 6.5e-7;

        /// <summary>
        /// Entry k matches type code k, so inserting or reordering a type constant needs the same
        /// change here and in PARAM2_ICs_MOS_Standard.
        /// </summary>
        private static readonly double[] PARAM1_ICs_MOS_Standard =
            new double[] { PARAM1_DIGITAL_MCU_DSP,
                           PARAM1_LINEAR,
                           PARAM1_DIGITAL_LINEAR,
                           PARAM1_ROM,
                           PARAM1_DRAM_VIDEORAM_AUDIORAM,
                           PARAM1_HIGH_SPEED_SRAM_FIFO,
                           PARAM1_LOW_CONSUMPTION_SRAM,
                           PARAM1_DOUBLE_ACCESS_SRAM,
                           PARAM1_EPROM_UVPROM_REPROM,
                           PARAM1_OTP,
                           PARAM1_FLASH,
                           PARAM1_EEPROM_FLASH_EEPROM };

        /// <summary>
        /// Per-type additive term that ComputeFIT adds to PARAM1 × N × piMem before multiplying by
        /// the phase-weighted piT sum. CalculatePiN also reads PARAM2_DIGITAL_MCU_DSP as its 1.7
        /// multiplier for long phases, so changing this value changes that factor too.
        /// </summary>
        public const double PARAM2_DIGITAL_MCU_DSP = 1.7;
        public const double PARAM2_LINEAR = 4.2;
        public const double PARAM2_DIGITAL_LINEAR = 20.0;
        public const double PARAM2_ROM = 8.8;
        public const double PARAM2_DRAM_VIDEORAM_AUDIORAM = 5.6;
        public const double PARAM2_HIGH_SPEED_SRAM_FIFO = 8.8;
        public const double PARAM2_LOW_CONSUMPTION_SRAM = 8.8;
        public const double PARAM2_DOUBLE_ACCESS_SRAM = 8.8;
        public const double PARAM2_EPROM_UVPROM_REPROM = 34.0;
        public const double PARAM2_OTP = 34.0;
        public const double PARAM2_FLASH = 34.0;
        public const double PARAM2_EEPROM_FLASH_EEPROM = 16.0;


        private static readonly double[] PARAM2_ICs_MOS_Standard =
            new double[] { PARAM2_DIGITAL_MCU_DSP,
                           PARAM2_LINEAR,
                           PARAM2_DIGITAL_LINEAR,
                           PARAM2_ROM,
                           PARAM2_DRAM_VIDEORAM_AUDIORAM,
                           PARAM2_HIGH_SPEED_SRAM_FIFO,
                           PARAM2_LOW_CONSUMPTION_SRAM,
                           PARAM2_DOUBLE_ACCESS_SRAM,
                           PARAM2_EPROM_UVPROM_REPROM,
                           PARAM2_OTP,
                           PARAM2_FLASH,
                           PARAM2_EEPROM_FLASH_EEPROM};

        /* Package types */
        public const int SO_SOP = 0;
        public const int POWER_SO = 1;
        public const int SOJ = 2;
        public const int VSOP = 3;
        public const int SSOP = 4;
        public const int TSSOP = 5;
        public const int TSOP_I_0_55 = 6;
        public const int TSOP_I_0_5 = 7;
        public const int TSOP_II_0_8 = 8;
        public const int TSOP_II_0_65 = 9;
        public const int TSOP_II_0_5 = 10;
        public const int TSOP_II_0_4 = 11;
        public const int PLCC = 12;
        public const int CLCC = 13;
        public const int MQUAD = 14;
        public const int PQFP_TQFP = 15;
        public const int ED_QUAD_POWER_QUAD = 16;
        public const int CQFP_CERQUAD = 17;
        public const int MQFP_MQUAD = 18;
        public const int PBGA = 19;
        public const int SBGA = 20;
        public const int CBGA = 21;
        public const int PDIL = 22;
        public const int PDIL_CERDIP = 23;
        public const int PPGA = 24;
        public const int CPGA = 25;
        /// <summary>
        /// Package codes are compared by value in CalculateLambda3 and CalculateTj rather than used
        /// as array indices.
        /// </summary>
        public const int Max_ICs_MOS_Standard_Packages = 26;

        public const int PLASTIC = 0;
        public const int CERAMIC = 1;
        public const int METALLIC = 2;
        /// <summary>
        /// PackageMaterial indexes PARAM_MATERIAL_ICs_MOS_Standard, so it must be 0, 1 or 2.
        /// </summary>
        public const int Max_ICs_MOS_Standard_PackageMaterials = 3;

        /* PiA factors corresponding to package materials */
        public const double PARAM_MATERIAL_PLASTIC = 21.5;
        public const double PARAM_MATERIAL_CERAMIC = 6.5;
        public const double PARAM_MATERIAL_METALLIC = 5.0;

        /// <summary>
        /// Entry order matches PLASTIC, CERAMIC and METALLIC. CalculatePiA takes the absolute
        /// difference between the selected entry and the substrate factor.
        /// </summary>
        static readonly double[] PARAM_MATERIAL_ICs_MOS_Standard =
            new double[] { PARAM_MATERIAL_PLASTIC,
                           PARAM_MATERIAL_CERAMIC,
                           PARAM_MATERIAL_METALLIC
                         };

        public const int EPOXY_GLASS = 0;
        public const int PTFE_GLASS = 1;
        public const int FLEXIBLE = 2;
        public const int CU_INVAR_CU = 3;
        /// <summary>
        /// Substrate indexes PARAM_SUBSTRATE_ICs_MOS_Standard, so it must be 0 to 3.
        /// </summary>
        public const int Max_ICs_MOS_Standard_Substrates = 4;

        /* PiA factors corresponding to substrates */
        public const double PARAM_MATERIAL_EPOXY_GLASS = 16.0;
        public const double PARAM_MATERIAL_PTFE_GLASS = 20.0;
        public const double PARAM_MATERIAL_FLEXIBLE = 6.5;
        public const double PARAM_MATERIAL_CU_INVAR_CU = 5.4;

        static readonly double[] PARAM_SUBSTRATE_ICs_MOS_Standard =
            new double[] { PARAM_MATERIAL_EPOXY_GLASS,
                           PARAM_MATERIAL_PTFE_GLASS,
                           PARAM_MATERIAL_FLEXIBLE,
                           PARAM_MATERIAL_CU_INVAR_CU
                         };

        public const int COMPUTER = 0;
        public const int TELECOM_SWITCHING = 1;
        public const int TELECOM_TRANSMITING_ACCESS = 2;
        public const int TELECOM_SUBSCRIBER = 3;
        public const int RAILWAY_PAYPHONE = 4;
        public const int CIVILIAN_AVIONICS = 5;
        public const int VOLTAGE_SUPPLY_CONVERTERS = 6;
        public const int OTHER_ENVIRONMENTS = 7;
        /// <summary>
        /// Environment indexes PARAM_LEOS, so it must be 0 to 7; OTHER_ENVIRONMENTS (7) reaches
        /// LEOS_NON_INTERFACE.
        /// </summary>
        public const int Max_Electrical_Environments = 8;

        /* Lambda ESO factors corresponding to various environments */
        public const double LEOS_COMPUTER = 10.0;
        public const double LEOS_TELECOM_SWITCHING = 15.0;
        public const double LEOS_TELECOM_TRANSMITING_ACCESS = 40.0;
        public const double LEOS_TELECOM_SUBSCRIBER = 70.0;
        public const double LEOS_RAILWAY_PAYPHONE = 100.0;
        public const double LEOS_CIVILIAN_AVIONICS = 20.0;
        public const double LEOS_VOLTAGE_SUPPLY_CONVERTERS = 40.0;
        /// <summary>
        /// Entry 7 of PARAM_LEOS. For OTHER_ENVIRONMENTS the overstress term is zero both from this
        /// value and from CalculatePiI returning 0.
        /// </summary>
        public const double LEOS_NON_INTERFACE = 0.0;

        static readonly double[] PARAM_LEOS =
            new double[] { LEOS_COMPUTER,
                           LEOS_TELECOM_SWITCHING,
                           LEOS_TELECOM_TRANSMITING_ACCESS,
                           LEOS_TELECOM_SUBSCRIBER,
                           LEOS_RAILWAY_PAYPHONE,
                           LEOS_CIVILIAN_AVIONICS,
                           LEOS_VOLTAGE_SUPPLY_CONVERTERS,
                           LEOS_NON_INTERFACE
                         };

        /// <summary>
        /// Technology codes for CalculatePiT; any other value falls through to the ASGA_MMIC
        /// formula.
        /// </summary>
        public const int MOS_BICMOS_LOW_VOLTAGE = 0;
        public const int BIPOLAR_BICMOS_HIGH_VOLTAGE = 1;
        public const int ASGA_NUMERICAL = 2;
        public const int ASGA_MMIC = 3;

        /// <summary>
        /// Cooling codes for CalculateTj; any other value gets the natural-convection coefficient
        /// 1.4.
        /// </summary>
        public const int NATURAL_CONVECTION = 0;
        public const int SLIGHTLY_ASSISTED = 1;
        public const int FAN_ASSISTED = 2;
        public const int FORCED = 3;

        #region Compute Failure Rate
        public static double ComputeFIT(int Type,
                                        int Package,
                                        int PackageMaterial,
                                        int Technology,
                                        double PowerDiss,
                                        int Cooling,
                                        int Pins,
                                        int N,
                                        int Year,
                                        int Substrate,
                                        int Family,
                                        int Environment,
                                        double[] Tamb,
                                        double[] ti,
                                        double[] Dti,
                                        double[] ni,
                                        bool[] dormant,
                                        double DtComp)
        {


            // On a failed check the caller gets NaN rather than an exception. The loops below
            // index ti by Tamb.Length, and ni and dormant by Dti.Length, so those arrays must be
            // at least that long; dormant is not passed to the check.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            // These four factors do not depend on the mission phase, so they are computed once,
            // outside the loops.
            double PiA = CalculatePiA(Substrate, PackageMaterial);
            double PiI = CalculatePiI(Environment);
            double Tj = CalculateTj(Package, Pins, Cooling, Family, PowerDiss, DtComp);
            double lambda3 = CalculateLambda3(Package, Pins);

            double piT_Sum = 0.0;
            for (int i = 0; i < Tamb.Length; i++)
            {
                // Tj is the value from CalculateTj, which is added to each phase's ambient before
                // CalculatePiT rather than used as an absolute temperature.
                double T = Tamb[i] + Tj;
                double piT = CalculatePiT(Technology, T);
                // Each phase's acceleration is weighted by its ti. Example: Tamb = {30, 60}, ti =
                // {0.5, 0.5}, a MOS part and Tj = 25 put the phases at 55 and 85 °C, giving piT
                // 1.0 and about 2.43, so piT_Sum ≈ 1.71.
                piT_Sum += piT * ti[i];
            }

            double dTi_Sum = 0.0;
            for (int i = 0; i < Dti.Length; i++)
            {
                double piN = CalculatePiN(ni[i]);
                double dT = 0.0;
                // An active phase adds a third of Tj to its thermal swing; a dormant phase uses
                // Dti alone.
                if (!dormant[i])
                {
                    dT = Dti[i] + Tj / 3.0;
                }
                else
                {
                    dT = Dti[i];
                }
                // Cycle-count factor times the swing raised to 0.68. For example, ni = 1000 and dT
                // = 10 give about 190.6 × 4.79 ≈ 912.
                dTi_Sum += piN * Math.Pow(dT, 0.68);
            }

            // PiI is 0 for OTHER_ENVIRONMENTS and 1 otherwise, so this term is either the
            // PARAM_LEOS entry or 0.
            double lambda_ESO = PiI * PARAM_LEOS[Environment];

            double PARAM1 = PARAM1_ICs_MOS_Standard[Type];

            // Equals 1 for Year 1998 and shrinks by a factor of e^-0.35 for each later year; Year
            // = 2000 gives about 0.497, and years before 1998 give values above 1.
            double piMem = Math.Exp(-0.35 * (Year - 1998));

            double PARAM2 = PARAM2_ICs_MOS_Standard[Type];

            // N multiplies only the per-type PARAM1 term, so with N = 0 the temperature term
            // reduces to PARAM2 × piT_Sum.
            double part1 = (PARAM1 * N * piMem + PARAM2) * piT_Sum;
            // Thermal-cycling term: the mismatch factor PiA and the package factor lambda3 scale
            // the summed cycling factors, with a fixed 0.00275 coefficient.
            double part2 = 0.00275 * PiA * dTi_Sum * lambda3;
            double part3 = lambda_ESO;

            return part1 + part2 + part3;

        }
        #endregion

        #region Lambda3 Calculation function
        /// <summary>
        /// Returns the package factor by matching Package against the package constants. SO, SOJ,
        /// VSOP, SSOP, TSSOP, TSOP, PLCC, CLCC and MQUAD packages use a power law in Pins; quad
        /// flat packs and ball-grid arrays use fixed values per pin-count band; DIL and PGA
        /// packages are linear in Pins. A code matching no branch returns 0. For SO_SOP with 8
        /// pins, 12 × 8^1.65 / 1000 ≈ 0.371.
        /// </summary>
        public static double CalculateLambda3(int Package,
                                              int Pins)
        {
            double lambda3 = 0.0;

            if ((Package == SO_SOP) || (Package == POWER_SO))
            {
                lambda3 = 12.0 * Math.Pow(Pins, 1.65) / 1000.0;
            }
            else if (Package == SOJ)
            {
                lambda3 = 23.0 * Math.Pow(Pins, 1.5) / 1000.0;
            }
            else if (Package == VSOP)
            {
                lambda3 = 11.0 * Math.Pow(Pins, 1.47) / 1000.0;
            }
            else if (Package == SSOP)
            {
                lambda3 = 13.0 * Math.Pow(Pins, 1.35) / 1000.0;
            }
            else if (Package == TSSOP)
            {
                lambda3 = 11.0 * Math.Pow(Pins, 1.4) / 1000.0;
            }
            else if (Package == TSOP_I_0_55)
            {
                lambda3 = 540.0 * Math.Pow(Pins, 0.4) / 1000.0;
            }
            else if (Package == TSOP_I_0_5)
            {
                lambda3 = 1000.0 * Math.Pow(Pins, 0.36) / 1000.0;
            }
            else if (Package == TSOP_II_0_8)
            {
                lambda3 = 40 * Math.Pow(Pins, 1.2) / 1000.0;
            }
            else if (Package == TSOP_II_0_65)
            {
                lambda3 = 42 * Math.Pow(Pins, 1.1) / 1000.0;
            }
            else if (Package == TSOP_II_0_5)
            {
                lambda3 = 75 * Math.Pow(Pins, 0.9) / 1000.0;
            }
            else if (Package == TSOP_II_0_4)
            {
                lambda3 = 130 * Math.Pow(Pins, 0.7) / 1000.0;
            }
            else if ((Package == PLCC) || (Package == CLCC) || (Package == MQUAD))
            {
                lambda3 = 21 * Math.Pow(Pins, 1.57) / 1000.0;
            }
            else if ((Package == PQFP_TQFP) || (Package == ED_QUAD_POWER_QUAD) || (Package == CQFP_CERQUAD) || (Package == MQFP_MQUAD))
            {
                // Bands are tested in ascending order, so each branch covers pin counts above the
                // previous bound up to its own. For example, 100 pins falls in the 69 to 110 band
                // and gives 10.2.
                if (Pins <= 40)
                {
                    lambda3 = 1300 / 1000.0;
                }
                else if (Pins <= 60)
                {
                    lambda3 = 4100 / 1000.0;
                }
                else if (Pins <= 68)
                {
                    lambda3 = 7200 / 1000.0;
                }
                else if (Pins <= 110)
                {
                    lambda3 = 10200 / 1000.0;
                }
                else if (Pins <= 225)
                {
                    lambda3 = 23000 / 1000.0;
                }
                else if (Pins <= 280)
                {
                    lambda3 = 29000 / 1000.0;
                }
                else if (Pins <= 304)
                {
                    lambda3 = 42000 / 1000.0;
                }
                else
                {
                    // Pin counts above 304 keep the same 42.0 as the 281 to 304 band.
                    lambda3 = 42000 / 1000.0;
                }
            }
            else if ((Package == PBGA) || (Package == CBGA))
            {
                if (Pins <= 80)
                {
                    lambda3 = 11400 / 1000.0;
                }
                else if (Pins <= 160)
                {
                    lambda3 = 16600 / 1000.0;
                }
                else if (Pins <= 280)
                {
                    lambda3 = 26600 / 1000.0;
                }
                else if (Pins <= 400)
                {
                    lambda3 = 51300 / 1000.0;
                }
                else
                {
                    // Above 400 pins the value stays at 51.3, the same as the 281 to 400 band.
                    lambda3 = 51300 / 1000.0;
                }
            }
            else if (Package == SBGA)
            {
                // 580 pins or fewer give 71.0; any higher count gives 33.0.
                if (Pins <= 580)
                {
                    lambda3 = 71000 / 1000.0;
                }
                else if (Pins <= 672)
                {
                    lambda3 = 33000 / 1000.0;
                }
                else
                {
                    lambda3 = 33000 / 1000.0;
                }
            }
            else if ((Package == PDIL) || (Package == PDIL_CERDIP) || (Package == PPGA) || (Package == CPGA))
            {
                // No division by 1000 in this branch; 40 pins give 9 + 3.6 = 12.6.
                lambda3 = 9 + 0.09 * Pins;
            }

            return lambda3;
        }
        #endregion

        #region PiT Calculation function
        /// <summary>
        /// Arrhenius-style factor exp(k × (1/Tref − 1/T)), with temp in °C converted to kelvin by
        /// adding 273. It equals 1 at the reference temperature, which is 55 °C for the first two
        /// technologies and 100 °C for the others, and it grows with temperature.
        /// </summary>
        public static double CalculatePiT(int Technology,
                                          double temp)
        {
            double piT = 0.0;
            if (Technology == MOS_BICMOS_LOW_VOLTAGE)
            {
                // At temp = 85, 3480 × (1/328 − 1/358) ≈ 0.889, so piT ≈ 2.43.
                piT = Math.Exp(3480 * ((1.0 / (328)) - (1.0 / (273 + temp))));
            }
            else if (Technology == BIPOLAR_BICMOS_HIGH_VOLTAGE)
            {
                piT = Math.Exp(4640 * ((1.0 / (328)) - (1.0 / (273 + temp))));
            }
            else if (Technology == ASGA_NUMERICAL)
            {
                piT = Math.Exp(3480 * (1.0 / (373) - 1.0 / (273 + temp)));
            }
            else if (Technology == ASGA_MMIC)
            {
                piT = Math.Exp(4640 * (1.0 / (373) - 1.0 / (273 + temp)));
            }
            else
            {
                // Unrecognised Technology codes take the same coefficients as ASGA_MMIC.
                piT = Math.Exp(4640 * (1.0 / (373) - 1.0 / (273 + temp)));
            }
            return piT;
        }
        #endregion

        #region PiA Calculation function
        /// <summary>
        /// Grows with the gap between the substrate factor and the package-material factor, so
        /// equal factors give 0 and remove the thermal-cycling term in ComputeFIT. Example:
        /// EPOXY_GLASS with PLASTIC gives |16 − 21.5| = 5.5, 5.5^1.68 ≈ 17.5, times 0.06 ≈ 1.05.
        /// Both indices are used directly and must be in range.
        /// </summary>
        public static double CalculatePiA(int Substrate,
                                          int PackageMaterial)
        {
            return 0.06 * Math.Pow(Math.Abs(PARAM_SUBSTRATE_ICs_MOS_Standard[Substrate] - PARAM_MATERIAL_ICs_MOS_Standard[PackageMaterial]), 1.68);
        }
        #endregion

        #region Tj Calculation function
        /// <summary>
        /// Returns the value that ComputeFIT adds to ambient. It is PowerDiss times a
        /// package-dependent thermal resistance Rth, which is scaled by the cooling coefficient Cs.
        /// For SO_SOP with 8 pins, natural convection and 0.1 W: Cs = 1.4 and Rth = 1.288 × (10 +
        /// 1760/11) ≈ 219, so Tj ≈ 21.9.
        /// </summary>
        public static double CalculateTj(int Package,
                                         int Pins,
                                         int Cooling,
                                         int Family,
                                         double PowerDiss,
                                         double DtComp)
        {
            double Tj = 0.0;
            double Rth = 0.0;
            double Cs = 0.0;
            if (Cooling == NATURAL_CONVECTION)
            {
                Cs = 1.4;
            }
            else if (Cooling == SLIGHTLY_ASSISTED)
            {
                Cs = 1.2;
            }
            else if (Cooling == FAN_ASSISTED)
            {
                Cs = 1.0;
            }
            else if (Cooling == FORCED)
            {
                Cs = 0.7;
            }
            else
            {
                Cs = 1.4;     /* Default value */
            }

            if ((Package == SO_SOP) || (Package == POWER_SO) || (Package == SOJ))
            {
                // LEOS_COMPUTER supplies the constant 10.0 in this formula and in the PDIL,
                // PDIL_CERDIP, PLCC and CPGA formulas, so changing that environment constant also
                // changes these thermal resistances.
                Rth = (0.28 + 0.72 * Cs) * (LEOS_COMPUTER + 1760.0 / (Pins + 3.0));
            }
            else if ((Package == TSOP_I_0_55) || (Package == VSOP) || (Package == SSOP) || (Package == TSOP_I_0_5) || (Package == TSOP_II_0_8) || (Package == TSOP_II_0_4) || (Package == TSOP_II_0_65) || (Package == TSOP_II_0_5))
            {
                Rth = (0.4 + 0.6 * Cs) * (20 + 2500.0 / (Pins + 3.0));
            }
            else if (Package == PDIL)
            {
                Rth = (0.23 + 0.66 * Cs) * (LEOS_COMPUTER + 1520.0 / (Pins + 3.0));
            }
            else if (Package == PDIL_CERDIP)
            {
                Rth = (0.23 + 0.66 * Cs) * (LEOS_COMPUTER + 1520.0 / (Pins + 3.0));
            }
            else if (Package == PLCC)
            {
                Rth = (0.28 + 0.72 * Cs) * (LEOS_COMPUTER + 1600.0 / (Pins + 3.0));
            }
            else if ((Package == PBGA) || (Package == SBGA))
            {
                // Uses Pins squared rather than Pins + 3; Pins = 0 divides by zero and gives an
                // infinite Rth.
                Rth = (0.4 + 0.6 * Cs) * (6.6 + 1100000.0 / (Pins * Pins));
            }
            else if (Package == CPGA)
            {
                Rth = (0.33 + 0.66 * Cs) * (LEOS_COMPUTER + 1440.0 / (Pins + 3.0));
            }
            else if (Package == MQFP_MQUAD)
            {
                Rth = (0.4 + 0.6 * Cs) * (27 + 2260.0 / (Pins + 3.0));
            }
            else
            {
                // Any package not matched above, including TSSOP, CLCC, PQFP_TQFP, CBGA and PPGA,
                // uses the MQFP_MQUAD formula.
                Rth = (0.4 + 0.6 * Cs) * (27 + 2260.0 / (Pins + 3.0));
            }
            Tj = PowerDiss * Rth;
            // Only a strictly positive DtComp overrides; zero or a negative value keeps PowerDiss
            // × Rth.
            if (DtComp > 0.0)
            {
                Tj = DtComp;
            }
            return Tj;

        }
        #endregion

        /// <summary>
        /// Cycle-count factor with a breakpoint at 8760. Up to it the factor is ni^0.76; above it,
        /// 1.7 × ni^0.6, where the 1.7 comes from PARAM2_DIGITAL_MCU_DSP. For example, 1000 cycles
        /// give about 190.6.
        /// </summary>
        public static double CalculatePiN(double ni)
        {
            if (ni <= 8760)
            {
                return Math.Pow(ni, 0.76);
            }
            else
            {
                return PARAM2_DIGITAL_MCU_DSP * Math.Pow(ni, 0.6);
            }
        }

        /// <summary>
        /// Returns 0 for OTHER_ENVIRONMENTS and 1 for every other code, including codes outside 0
        /// to 7.
        /// </summary>
        public static double CalculatePiI(int Environment)
        {
            double PiI = 0.0;

            if (Environment != OTHER_ENVIRONMENTS)
            {
                PiI = 1.0;
            }
            return PiI;
        }
    }

    #endregion
}
