using System;

namespace SafeFitLib.IEC_62380
{
    public class IEC_62380_ICs_BICMOS
    {
        // ICs_BICMOS Types
        public const int DIGITAL = 0;
        public const int LINEAR_DIGITAL_LOW_VOLTAGE = 1;
        public const int LINEAR_DIGITAL_HIGH_VOLTAGE = 2;
        public const int SRAM = 3;
        public const int GATE_ARRAY = 4;
        public const int Max_ICs_BICMOS_Types = 5;

        // ICs_BICMOS PARAM1 values
        public const double PARAM1_DIGITAL = 0.000001;
        public const double PARAM1_LINEAR_DIGITAL_LOW_VOLTAGE = 0.00027;
        public const double PARAM1_LINEAR_DIGITAL_HIGH_VOLTAGE = 0.00270;
        public const double PARAM1_SRAM = 0.00000068;
        public const double PARAM1_GATE_ARRAY = 0.000064;

        // ICs_BICMOS PARAM values
        public const double PARAM2_DIGITAL = 1.7;
        public const double PARAM2_LINEAR_DIGITAL_LOW_VOLTAGE = 20.0;
        public const double PARAM2_LINEAR_DIGITAL_HIGH_VOLTAGE = 20.0;
        public const double PARAM2_SRAM = 8.8;
        public const double PARAM2_GATE_ARRAY = 10.0;

        // ICs_BICMOS ParamPackage value 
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
        public const int Max_ICs_BICMOS_Packages = 26;


        // PackageMaterial Types
        public const int PLASTIC = 0;
        public const int CERAMIC = 1;
        public const int METALLIC = 2;
        public const int Max_ICs_BICMOS_PackageMaterials = 3;

        // PackageMaterial Param values
        public const double PARAM_MATERIAL_PLASTIC = 21.5;
        public const double PARAM_MATERIAL_CERAMIC = 06.5;
        public const double PARAM_MATERIAL_METALLIC = 05.0;

        // Substrate Types
        public const int EPOXY_GLASS = 0;
        public const int PTFE_GLASS = 1;
        public const int FLEXIBLE = 2;
        public const int CU_INVAR_CU = 3;
        public const int Max_ICs_BICMOS_Substrates = 4;

        // Substrate Param values
        public const double PARAM_MATERIAL_EPOXY_GLASS = 16;
        public const double PARAM_MATERIAL_PTFE_GLASS = 20;
        public const double PARAM_MATERIAL_FLEXIBLE = 06.5;
        public const double PARAM_MATERIAL_CU_INVAR_CU = 05.4;


        // Electrical environment Types
        public const int COMPUTER = 0;
        public const int TELECOM_SWITCHING = 1;
        public const int TELECOM_TRANSMITING_ACCESS = 2;
        public const int TELECOM_SUBSCRIBER = 3;
        public const int RAILWAY_PAYPHONE = 4;
        public const int CIVILIAN_AVIONICS = 5;
        public const int VOLTAGE_SUPPLY_CONVERTERS = 6;
        public const int OTHER_ENVIRONMENTS = 7;
        public const int Max_Electrical_Environments = 8;

        // Electrical environment Param
        public const double LEOS_COMPUTER = 10.0;
        public const double LEOS_TELECOM_SWITCHING = 15.0;
        public const double LEOS_TELECOM_TRANSMITING_ACCESS = 40.0;
        public const double LEOS_TELECOM_SUBSCRIBER = 70.0;
        public const double LEOS_RAILWAY_PAYPHONE = 100.0;
        public const double LEOS_CIVILIAN_AVIONICS = 20.0;
        public const double LEOS_VOLTAGE_SUPPLY_CONVERTERS = 40.0;
        public const double LEOS_NON_INTERFACE = 0.0;

        // Technology Types
        public const int MOS_BICMOS_LOW_VOLTAGE = 0;
        public const int BIPOLAR_BICMOS_HIGH_VOLTAGE = 1;
        public const int ASGA_NUMERICAL = 2;
        public const int ASGA_MMIC = 3;

        // ICs_BICMOS parameters type 
        private static readonly double[] PARAM1_ICs_BICMOS = {
            0.000001,   /* DIGITAL = 0 */
            0.00027,    /* LINEAR_DIGITAL_LOW_VOLTAGE, = 1 */
            0.0027,     /* LINEAR_DIGITAL_HIGH_VOLTAGE. = 2 */
            0.00000068, /* SRAM = 3 */
            0.000064    /* GATE_ARRAY = 4  */
        };

        private static readonly double[] PARAM2_ICs_BICMOS = {
            1.7,    /* DIGITAL = 0  for the type */
            20.0,   /* LINEAR_DIGITAL_LOW_VOLTAGE = 1 for the type */
            20.0,   /* LINEAR_DIGITAL_HIGH_VOLTAGE = 2 for the type */
            8.8,    /* SRAM = 3 for the type */
            10.0    /* GATE_ARRAY = 4 for the type */
        };

        private static readonly double[] PARAM_MATERIAL_ICs_BICMOS = {
            21.5,   /* M_PLASTIC = 0 for PackageMaterial */
            6.5,    /* M_CERAMIC = 1 for PackageMaterial */
            5.0     /*  M_METALLIC = 2 for PackageMaterial */
        };

        private static readonly double [] PARAM_SUBSTRATE_ICs_BICMOS = {            
            16d,   /* EPOXY_GLASS = 0 for substrate */
            20d,   /* PTFE_GLASS = 1 for substrate */
            6.5,   /*  FLEXIBLE = 2 */
            5.4    /* CU_INVAR_CU = 3 */
        };

        //Environement
        // {COMPUTER,TELECOM_SWITCHING, TELECOM_TRANSMITING_ACCESS,TELECOM_SUBSCRIBER,RAILWAY_PAYPHONE,CIVILIAN_AVIONICS,VOLTAGE_SUPPLY_CONVERTERS, OTHER_ENVIRONMENTS, Max_Electrical_Environments};
        private static readonly double[] PARAM_LEOS = { 10d, 15d, 40d, 70d, 100d, 20d, 40d, 00d }; 
                                                                                            // Environement values as defined in IEC 62380 2004 Figure 38 table

        public static double ComputeFIT(int Type, int Package, int PackageMaterial, int Technology, double PowerDiss,int Cooling, int Pins, int N, int Year, int Substrate, int Family, int Environment, double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant)
        {
           

            // A failed mission-profile check yields NaN instead of throwing, so callers must test
            // the result with double.IsNaN; a NaN would otherwise spread through any sum of FIT
            // values.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return Double.NaN;
            }

            //1.  Calculate:
            //a. πA
            double pi_A = CalculatePiA(Substrate, PackageMaterial);
            //b. πI
            double pi_I = CalculatePiI(Environment);
            //c. Tj
            double Tj = CalculateTj(Package, Pins, Cooling, Family, PowerDiss); // for a single silicon device calculation.
            //d. λ3 
            double lambda3 = CalculateLambda3(Package, Pins);
            //2. Calculate the factor πT
            double sum_pi_T = 0.0;
            for (int i = 0; i < Tamb.Length; i++)
            {
                // The die temperature for each phase is that phase's ambient plus the power-driven
                // rise Tj, which is the same for every phase. Example: Tamb 40 plus Tj 15 gives 55
                // °C.
                double temp = Tamb[i] + Tj;
                double pi_T = CalculatePiT(Technology, temp);

                // Each phase's πT is weighted by its time share ti[i], so sum_pi_T is a
                // duty-weighted mean when the ti values add up to 1.
                sum_pi_T += pi_T * ti[i];
            }          


            //3. Calculate the factor πN
            //4. Δti is calculated differently depending of the “dormant” flag;


            double sum_pi_N_Dti = 0.0;

            // This loop indexes ni and dormant by Dti's index, so those arrays must be at least as
            // long as Dti or an IndexOutOfRangeException is thrown.
            for (int i = 0; i < Dti.Length; i++)
            {
                double pi_N = CalculatePiN(ni[i]);
                double x = 0;
                if (!dormant[i])
                {
                    // A phase that is not dormant adds a third of the junction rise to its thermal
                    // swing. Example: Dti 20 with Tj 15 gives x = 25.
                    x = Dti[i] + (Tj / 3);
                }
                else
                {
                    x = Dti[i];
                }

                // The swing is raised to 0.68, so a zero swing with zero cycles adds nothing. A
                // negative x gives NaN from Math.Pow.
                sum_pi_N_Dti += pi_N * Math.Pow(x, 0.68);
            }


            //Since ICs have interface functions. Calculate the factor πL
            var lambda_L = pi_I * PARAM_LEOS[Environment];

            //Calculate the three lambda terms

            var c1 = PARAM1_ICs_BICMOS[Type];
            // The complexity term decays with the manufacturing year relative to 1998. Example:
            // Year 2008 gives exp(-3.5) ≈ 0.030, while Year 1998 gives 1.
            var exponential = Math.Exp(-0.35 * (Year - 1998));
            var c2 = PARAM2_ICs_BICMOS[Type];
            // N multiplies only c1 and is scaled by the year decay; c2 is a fixed floor for the
            // type. Example: DIGITAL with N = 100000 and Year 1998 gives 0.000001 × 100000 + 1.7 =
            // 1.8.
            var c1_c2 = (c1 * N * exponential) + c2;
            var lambda1 = c1_c2 * sum_pi_T;

            // λ2 scales with pi_A, so a substrate and package material whose coefficients are
            // equal (|Δ| = 0) remove the cycling term completely.
            var lambda2 = 0.00275 * pi_A * sum_pi_N_Dti * lambda3;

            // The interface term is added as a plain constant, independent of temperature and
            // mission profile. It is 0 for OTHER_ENVIRONMENTS because pi_I is 0 there and
            // PARAM_LEOS is also 0.
            var lambda4 = lambda_L;


            //Sum up the three lambda terms 
            return lambda1 + lambda2 + lambda4;
        }

        /// <summary>
        /// Returns the package-and-pin-count factor for the cycling term. A Package value not
        /// matched below leaves it at 0, which drops λ2 entirely.
        /// </summary>
        public static double CalculateLambda3(int Package, int Pins)
        {
            // IEC 62380 reports 4.3.2.1.3 ( P100) λ 3 - Failures related to cycling (dT<10 °C)
            double lambda3 = 0.0;


            if (Package == SO_SOP || Package == POWER_SO)
            {
                //(cg = 0.012 for SO and SOP packages;
                //cg = 0.012 for PowerSO;)
                lambda3 = 0.012 * Math.Pow(Pins, 1.65);
            }
            else if (Package==SOJ)
            {
                //cg = 0.023 for SOJ packages;            
                lambda3 = 0.023 * Math.Pow(Pins, 1.5);
            }
            else if (Package==VSOP)
            {
                // cg = 0.011 for VSOP packages;            
                lambda3 = 0.011 * Math.Pow(Pins, 1.47);
            }
            else if (Package==SSOP)
            {
                // cg = 0.013 for SSOP packages             
                lambda3 = 0.013 * Math.Pow(Pins, 1.35);
            }
            else if (Package==TSSOP)
            {
                // cg = 0.011 for TSSOP packages;            
                lambda3 = 0.011 * Math.Pow(Pins, 1.4);
            }
           
            else if (Package==TSOP_I_0_55)
            {
                // cg = 0.54 for TSOP  0.55 BODY
                lambda3 = 0.54 * Math.Pow(Pins, 0.4);
            }
            else if (Package==TSOP_I_0_5)
            {
                // cg =1 for TSOP 0.5 body
                lambda3 = 1 * Math.Pow(Pins, 0.36);
            }           
            else if (Package==TSOP_II_0_8)
            {
                // cg =0.04 for TSOP 0.8 body
                lambda3 = 0.04 * Math.Pow(Pins, 1.2);
            }            
            else if (Package==TSOP_II_0_65)
            {
                //  cg =0.042 for TSOP 0.65 body
                lambda3 = 0.042 * Math.Pow(Pins, 1.1);
            }          
            else if (Package == TSOP_II_0_5)
            {
                // cg =0.075 for other TSOP
                lambda3 = 0.075 * Math.Pow(Pins, 0.9);
            }          
            else if (Package ==  TSOP_II_0_4)
            {
                //  cg =0.13 for other TSOP
                lambda3 = 0.13 * Math.Pow(Pins, 0.7);
            }            
            else if (Package == PLCC || Package == CLCC || Package == MQUAD)
            {
                //  cg =0.021 for PLCC/CLCC package
                lambda3 = 0.021 * Math.Pow(Pins, 1.57);
            }
            else if (Package == PQFP_TQFP || Package == ED_QUAD_POWER_QUAD || Package == CQFP_CERQUAD || Package == MQFP_MQUAD)
            {
                //  cg =1.3 for QFP <41 pins
                //  cg =4.1 for QFP <61 pins
                //  cg =7.2 for QFP <69 pins
                //  cg =10.2 for QFP <111 pins
                //  cg =23 for QFP <226 pins
                //  cg =29 for QFP <281 pins
                //  cg =42 for QFP <305 pins
                //  cg =42 for QFP >= 305 pins
                if (Pins <= 40)
                {
                    // The QFP steps use inclusive upper bounds (Pins <= 40), which match the "<41"
                    // table rows.
                    lambda3 = 1.3;
                }
                else if (Pins <= 60)
                {
                    lambda3 = 4.1;
                }
                else if (Pins <= 68)
                {
                    lambda3 = 7.2;
                }
                else if (Pins <= 110)
                {
                    lambda3 = 10.2;
                }
                else if (Pins <= 225)
                {
                    lambda3 = 23;
                }
                else if (Pins <= 280)
                {
                    lambda3 = 29;
                }
                else if (Pins <= 304)
                {
                    lambda3 = 42;
                }
                else
                {
                    // Pin counts of 305 and above keep the same value as the 281 to 304 band.
                    lambda3 = 42;
                }
            }
            else if (Package == PBGA || Package == CBGA)
            {
                //  cg =11.4 for BGA<81 pins
                //  cg =16.6 for BGA<161 pins
                //  cg =26.6 for BGA<281 pins
                //  cg =51.3 for BGA<401 pins
                //  cg =51.3 for BGA>= 401 pins
                if (Pins <= 80)
                {
                    // The BGA steps use inclusive bounds: 80 pins still falls in the first band,
                    // 81 pins falls in the next.
                    lambda3 = 11.4;
                }
                else if (Pins <= 160)
                {
                    lambda3 = 16.6;
                }
                else if (Pins <= 280)
                {
                    lambda3 = 26.6;
                }
                else if (Pins <= 400)
                {
                    lambda3 = 51.3;
                }
                else
                {
                    lambda3 = 51.3;
                }
            }
            else if (Package == SBGA)
            {
                //  cg =71 for DRAM SBGA <581 pins 
                //  cg =33 for DRAM SBGA <673 pins 
                //  cg =33 for DRAM SBGA >= 673 pins 
                if (Pins <= 580)
                {
                    // In this table the SBGA value drops from 71 to 33 above 580 pins, so more
                    // pins give a smaller factor.
                    lambda3 = 71;
                }
                else if (Pins <= 672)
                {
                    lambda3 = 33;
                }
                else
                {
                    lambda3 = 33;
                }
            }
            else if (Package == PDIL || Package == PDIL_CERDIP || Package == PPGA || Package == CPGA)
            {          
                //  cg = 9+0.09 × Pins Or P for DIL and PGA packages
                lambda3 = 9 + (0.09 * Pins);
            }            

            // Power-law packages grow with pin count. Example: SO_SOP with 8 pins gives 0.012 ×
            // 8^1.65 ≈ 0.37.
            return lambda3;
        }

        /// <summary>
        /// temp is in °C and is converted to kelvin with 273. At 30 °C the two low-temperature laws
        /// give exactly 1, and the two 373 K laws give 1 at 100 °C.
        /// </summary>
        public static double CalculatePiT(int Technology, double temp)
        {
            double pi_T = 0.0;

            if (Technology == MOS_BICMOS_LOW_VOLTAGE)
            {
                // πT = exp ( 3480 (1/303 - 1/(273 + Tj) ))
                pi_T = Math.Exp((3480) * ((1 / 303.0) - (1 / (273.0 + temp))));
            }
            else if (Technology == BIPOLAR_BICMOS_HIGH_VOLTAGE)
            {
                // πT = exp ( 4640 (1/303 - 1/(273 + Tj) ))
                pi_T = Math.Exp((4640) * ((1 / 303.0) - (1 / (273.0 + temp))));
            }
            else if (Technology == ASGA_NUMERICAL)
            {
                pi_T = Math.Exp((3480) * ((1 / 373.0) - (1 / (273.0 + temp))));
                // πT = exp ( 3480 (1/373 - 1/(273 + Tj) ))
            }
            else if (Technology == ASGA_MMIC)
            {
                // πT = exp ( 4640 (1/373 - 1/(273 + Tj) ))
                pi_T = Math.Exp((4640) * ((1 / 373.0) - (1 / (273.0 + temp))));
            }
            else
            {
                // Any unknown Technology value falls back to the 4640 / 373 K law.
                pi_T = Math.Exp((4640) * ((1 / 373.0) - (1 / (273.0 + temp))));
            }

            return pi_T;
        }

        public static double CalculatePiA(int Substrate, int PackageMaterial)
        {
            // pi_A grows with the coefficient mismatch between board and package to the power
            // 1.68. Example: epoxy glass 16 with plastic 21.5 gives 0.06 × 5.5^1.68 ≈ 1.06.
            // Out-of-range indices throw.
            return 0.06 * Math.Pow(Math.Abs(PARAM_SUBSTRATE_ICs_BICMOS[Substrate] - PARAM_MATERIAL_ICs_BICMOS[PackageMaterial]), 1.68);
        }


        //Cooling
        public const int NATURAL_CONVECTION = 0;
        public const int SLIGHTLY_ASSISTED = 1;
        public const int FAN_ASSISTED = 2;
        public const int FORCED = 3;


        /// <summary>
        /// Returns the junction temperature rise above ambient, not an absolute temperature. Family
        /// is accepted but not read here.
        /// </summary>
        public static double CalculateTj(int Package, int Pins, int Cooling, int Family, double PowerDiss)
        {


            double F_cg = 0.0;
            double cooling_coefficient = 0.0;
            double Tj = 0.0;



            // The cooling coefficient lowers the package factor as airflow increases: 1.4 for
            // natural convection down to 0.7 for forced ventilation.
            if (Cooling == NATURAL_CONVECTION) // Natural convection
            {
                cooling_coefficient = 1.4;
            }
            else if (Cooling == SLIGHTLY_ASSISTED) //  Light forced convection < 2 m/s
            {
                cooling_coefficient = 1.2;
            }
            else if (Cooling == FAN_ASSISTED) // Fan-assisted convection
            {
                cooling_coefficient = 1.0;
            }
            else if (Cooling == FORCED) //Forced ventilation
            {
                cooling_coefficient = 0.7;
            }
            else
            {
                // Unknown Cooling values take the natural-convection coefficient, the highest of
                // the four.
                cooling_coefficient = 1.4; //Natural convection (worst case)
            }

            if (Package == SO_SOP || Package == POWER_SO || Package == SOJ)
            {
                //   Tj = [0.28 + (0.72 × θch)] × [10 + (1760/(Pins + 3))]
                F_cg = (0.28 + (0.72 * cooling_coefficient)) * (10 + (1760.0 / (Pins + 3.0)));
            }
            else if (Package == VSOP || Package == SSOP || Package == TSSOP || Package == TSOP_I_0_55 )
            {
                //    Tj = [0.4 + (0.6 x θch)] × [20 + (2500/(Pins + 3))]
                // For TSOP < 0.55 mm thick,
                F_cg = (0.4 + (0.6 * cooling_coefficient)) * (20 + (2500.0 / (Pins + 3.0)));
                
            }
            else if (Package == TSOP_I_0_5 || Package == TSOP_II_0_8 || Package == TSOP_II_0_65 || Package == TSOP_II_0_4 || Package == TSOP_II_0_5)
            {
                //    Tj = [0.4 + (0.6 x θch)] × [20 + (2500/(Pins + 3))]
                //  For TSOP > 0.55 mm thick
                F_cg = (0.4 + (0.6 * cooling_coefficient)) * (20 + (2500.0 / (Pins + 3.0)));
            }
            else if (Package == PDIL )
            {
                // Tj = [0.23 + (0.66 × θch)] × [10 + (1520/(Pins + 3))]
                F_cg = (0.23 + (0.66 * cooling_coefficient)) * (10 + (1520.0 / (Pins + 3.0)));
            }
            else if (Package == PDIL_CERDIP)
            {
                // Tj = [0.23 + (0.66 × θch)] × [10 + (1520/(Pins + 3))]
                F_cg = (0.23 + (0.66 * cooling_coefficient)) * (10 + (1520.0 / (Pins + 3.0)));
            }
            else if (Package == PLCC)
            {
                // Tj = [0.28 + (0.72 × θch)] × [10 + (1600/(Pins + 3))]
                F_cg = (0.28 + (0.72 * cooling_coefficient)) * (10 + (1600.0 / (Pins + 3.0)));
            }
            else if (Package == PBGA || Package == SBGA)
            {
                //Tj = [0.4 + (0.6 × θch)] × [6.6 + 1.1 × 106 /Pins 2]
                F_cg = (0.4 + (0.6 * cooling_coefficient)) * (6.6 + (1.1 * 1000000) / (Pins * Pins));
            }
            else if (Package == CPGA)
            {
                // Tj = [0.33 + (0.66 × θch)] × [10 + (1440/(Pins + 3))]
                F_cg = (0.33 + (0.66 * cooling_coefficient)) * (10 + (1440.0 / (Pins + 3.0)));
            }
            else if (Package == MQFP_MQUAD)
            {
                //Tj = [0.4 + (0.6 × θch)] × [27 + 2260/(Pins + 3)]
                F_cg = (0.4 + (0.6 * cooling_coefficient)) * (27 + (2260.0 / (Pins + 3.0)));
            }
            else
            {
                // Default
                //Tj = [0.4 + (0.6 × θch)] × [27 + 2260/(Pins + 3)]
                F_cg = (0.4 + (0.6 * cooling_coefficient)) * (27 + (2260.0 / (Pins + 3.0)));
            }

            // The rise is linear in dissipated power. Example: SO_SOP with 8 pins under natural
            // convection gives F_cg ≈ (0.28 + 1.008) × 170 ≈ 219, so 0.1 W gives about 21.9 °C.
            Tj = PowerDiss * F_cg;
            return Tj;
        }

        /// <summary>
        /// At and below 8760 cycles the 0.76 law applies, and above that the 1.7 × ni^0.6 law
        /// applies. The two laws almost meet at the boundary.
        /// </summary>
        public static double CalculatePiN(double ni)
        {
            /*
             *  If ni <= 8760 πN = ni0,76
             *  if ni > 8760: πN = 1.7 x ni0,6
             */
            if (ni <= 8760)
            {
                return Math.Pow(ni, 0.76);
            }

            // The multiplier 1.7 is taken from PARAM2_DIGITAL, so editing that constant also
            // changes this law.
            return PARAM2_DIGITAL * Math.Pow(ni, 0.6);
        }

        public static double CalculatePiI(int Environment)
        {
            double pi_I = 0.0;

            // pi_I is 0 only for OTHER_ENVIRONMENTS. Every other index, including out-of-range
            // ones, gives 1; an out-of-range Environment then throws when PARAM_LEOS is indexed.
            if (Environment == OTHER_ENVIRONMENTS)
            {
                pi_I = 0;
            }
            else
            {
                pi_I = 1;
            }
            return pi_I;
        }


    }
}
