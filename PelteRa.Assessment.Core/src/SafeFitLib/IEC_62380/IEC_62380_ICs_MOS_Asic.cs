/*
 * Computes a failure-rate figure for five programmable and custom logic types from package, board,
 * cooling, environment and a phased mission profile. ComputeFIT rejects a bad profile with NaN. It
 * then gets a single temperature rise from CalculateTj, adds it to each phase's ambient
 * temperature for CalculatePiT, and adds a third of it to each non-dormant phase's thermal swing.
 * A die term weighted by phase time, a package term from CalculatePiA, CalculatePiN and
 * CalculateLambda3, and an overstress term from CalculatePiI and PARAM_LEOS are summed. Every
 * member is static and keeps no state, and integer codes index private tables.
 */
using System;

namespace SafeFitLib.IEC_62380
{
  public class IEC_62380_ICs_MOS_Asic
  {
    /// <summary>
    /// Type codes 0 to 4 index PARAM1_ICs_MOS_Asic and PARAM2_ICs_MOS_Asic; Max_ICs_MOS_Asic_Types
    /// is the count, not a usable code.
    /// </summary>
    public const int STANDARD_CELL_FULL_CUSTOM = 0;
    public const int GATE_ARRAY = 1;
    public const int LCA_RAM_BASED = 2;
    public const int PLD_GAL_PAL = 3;
    public const int CPLD_EPLD_MAX_FLEX_FPGA = 4;
    public const int Max_ICs_MOS_Asic_Types = 5;
    /// <summary>
    /// ComputeFIT reads this array as lam_BD and multiplies it by N and the year factor. The public
    /// PARAM1_ constants repeat the entries, but only the array is read, so both must change
    /// together.
    /// </summary>
    private static readonly double[] PARAM1_ICs_MOS_Asic = { 0.000012, 0.00002, 0.00004, 0.0012, 0.00002 };
    public const double PARAM1_STANDARD_CELL_FULL_CUSTOM = 0.000012;
    public const double PARAM1_GATE_ARRAY = 0.00002;
    public const double PARAM1_LCA_RAM_BASED = 0.00004;
    public const double PARAM1_PLD_GAL_PAL = 0.0012;
    public const double PARAM1_CPLD_EPLD_MAX_FLEX_FPGA = 0.00002;
    /// <summary>
    /// ComputeFIT reads this array as lam_BP, the part of the die term that does not depend on N or
    /// the year. E.g. PLD_GAL_PAL with N 100000 in 1998 gives 0.0012 × 100000 + 16 = 136 before the
    /// temperature sum.
    /// </summary>
    private static readonly double[] PARAM2_ICs_MOS_Asic = { 10, 10, 8.8, 16, 34 };
    public const double PARAM2_STANDARD_CELL_FULL_CUSTOM = 10;
    public const double PARAM2_GATE_ARRAY = 10;
    public const double PARAM2_LCA_RAM_BASED = 8.8;
    public const double PARAM2_PLD_GAL_PAL = 16;
    public const double PARAM2_CPLD_EPLD_MAX_FLEX_FPGA = 34;
    /// <summary>
    /// Both CalculateLambda3 and CalculateTj test against these package codes by value.
    /// </summary>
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
    public const int Max_ICs_MOS_Asic_Packages = 26;
    /// <summary>
    /// Package-material codes index PARAM_MATERIAL_ICs_MOS_Asic, which CalculatePiA compares with
    /// the substrate value.
    /// </summary>
    public const int PLASTIC = 0;
    public const int CERAMIC = 1;
    public const int METALLIC = 2;
    public const int Max_ICs_MOS_Asic_PackageMaterials = 3;
    private static readonly double[] PARAM_MATERIAL_ICs_MOS_Asic = { 21.5, 6.5, 5 };
    public const double PARAM_MATERIAL_PLASTIC = 21.5;
    public const double PARAM_MATERIAL_CERAMIC = 6.5;
    public const double PARAM_MATERIAL_METALLIC = 5;
    /// <summary>
    /// Substrate codes index PARAM_SUBSTRATE_ICs_MOS_Asic; the PARAM_MATERIAL_ constants that
    /// follow hold substrate values.
    /// </summary>
    public const int EPOXY_GLASS = 0;
    public const int PTFE_GLASS = 1;
    public const int FLEXIBLE = 2;
    public const int CU_INVAR_CU = 3;
    public const int Max_ICs_MOS_Asic_Substrates = 4;
    private static readonly double[] PARAM_SUBSTRATE_ICs_MOS_Asic = { 16, 20, 6.5, 5.4 };
    public const double PARAM_MATERIAL_EPOXY_GLASS = 16;
    public const double PARAM_MATERIAL_PTFE_GLASS = 20;
    public const double PARAM_MATERIAL_FLEXIBLE = 6.5;
    public const double PARAM_MATERIAL_CU_INVAR_CU = 5.4;
    /// <summary>
    /// Environment codes index PARAM_LEOS for the overstress term added last in ComputeFIT.
    /// </summary>
    public const int COMPUTER = 0;
    public const int TELECOM_SWITCHING = 1;
    public const int TELECOM_TRANSMITING_ACCESS = 2;
    public const int TELECOM_SUBSCRIBER = 3;
    public const int RAILWAY_PAYPHONE = 4;
    public const int CIVILIAN_AVIONICS = 5;
    public const int VOLTAGE_SUPPLY_CONVERTERS = 6;
    public const int OTHER_ENVIRONMENTS = 7;
    public const int Max_Electrical_Environments = 8;
    /// <summary>
    /// OTHER_ENVIRONMENTS maps to 0 here, and CalculatePiI also zeroes it.
    /// </summary>
    private static readonly double[] PARAM_LEOS = { 10, 15, 40, 70, 100, 20, 40, 0 };
    public const double LEOS_COMPUTER = 10;
    public const double LEOS_TELECOM_SWITCHING = 15;
    public const double LEOS_TELECOM_TRANSMITING_ACCESS = 40;
    public const double LEOS_TELECOM_SUBSCRIBER = 70;
    public const double LEOS_RAILWAY_PAYPHONE = 100;
    public const double LEOS_CIVILIAN_AVIONICS = 20;
    public const double LEOS_VOLTAGE_SUPPLY_CONVERTERS = 40;
    public const double LEOS_NON_INTERFACE = 0;
    /// <summary>
    /// Technology codes pick the constant and reference temperature in CalculatePiT.
    /// </summary>
    public const int MOS_BICMOS_LOW_VOLTAGE = 0;
    public const int BIPOLAR_BICMOS_HIGH_VOLTAGE = 1;
    public const int ASGA_NUMERICAL = 2;
    public const int ASGA_MMIC = 3;
    /// <summary>
    /// Cooling codes pick the coefficient in CalculateTj.
    /// </summary>
    public const int NATURAL_CONVECTION = 0;
    public const int SLIGHTLY_ASSISTED = 1;
    public const int FAN_ASSISTED = 2;
    public const int FORCED = 3;
    /// <summary>
    /// Tamb and ti are read in step up to Tamb.Length, and Dti, ni and dormant in step up to
    /// Dti.Length, so partner arrays must not be shorter. Out-of-range Type, Substrate,
    /// PackageMaterial or Environment codes throw IndexOutOfRangeException when the arrays are
    /// indexed.
    /// </summary>
    public static double ComputeFIT(int Type, int Package, int PackageMaterial, int Technology, double PowerDiss, int Cooling, int Pins, int N, int Year, int Substrate, int Family, int Environment, double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant, double DtComp)
    {
      // A rejected profile returns NaN, which callers must detect with double.IsNaN.
      if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
      {
        return double.NaN;
      }
      double PiA = CalculatePiA(Substrate, PackageMaterial);
      double PiI = CalculatePiI(Environment);
      // The rise is computed once for all phases; a positive DtComp replaces it.
      double TempRise = CalculateTj(Package, Pins, Cooling, Family, PowerDiss, DtComp);
      double lambda3 = CalculateLambda3(Package, Pins);
      double totpiT = 0;
      // E.g. phases with factors 1.0 and 3.0 and times 0.8 and 0.2 give totpiT = 1.4.
      for (int i = 0; i < Tamb.Length; i++)
      {
        double tj = Tamb[i] + TempRise;
        double piT = CalculatePiT(Technology, tj);
        totpiT += piT * ti[i];
      }
      double tot_DTt = 0;
      for (int i = 0; i < Dti.Length; i++)
      {
        double PiN = CalculatePiN(ni[i]);
        double Dtj = 0;
        // A dormant phase keeps only its ambient swing; an operating phase with Dti 10 and
        // TempRise 15 uses Dtj 15.
        if (dormant[i] == false)
        {
          Dtj = Dti[i] + TempRise / 3;
        }
        else
        {
          Dtj = Dti[i];
        }
        tot_DTt = tot_DTt + (PiN * Math.Pow(Dtj, 0.68));
      }
      double LambdaEOS = PiI * PARAM_LEOS[Environment];
      double lam_BD = PARAM1_ICs_MOS_Asic[Type];
      // The year factor is 1 in 1998; 2003 gives e^-1.75 ≈ 0.174.
      double piL = Math.Exp(-0.35 * (Year - 1998));
      double lam_BP = PARAM2_ICs_MOS_Asic[Type];
      double result1 = ((lam_BD * N * piL) + lam_BP) * totpiT;
      // The package term combines the board/package mismatch, the summed cycling stress and the
      // package-and-pin factor.
      double result2 = 0.00275 * PiA * tot_DTt * lambda3;
      double result3 = LambdaEOS;
      return result1 + result2 + result3;
    }
    /// <summary>
    /// Gives a package-and-pin factor: power laws for small-outline, TSOP and PLCC-style codes,
    /// inclusive step tables for quad-flat and BGA codes, and 9 + 0.09 per pin for DIL and PGA
    /// codes. Codes outside these groups return 0, dropping the package term. E.g. SOJ with 28 pins
    /// gives 0.023 × 28^1.5 ≈ 3.41.
    /// </summary>
    public static double CalculateLambda3(int Package, int Pins)
    {
      double res = 0;
      if (Package == SO_SOP || Package == POWER_SO)
      {
        res = 0.012 * Math.Pow(Pins, 1.65);
      }
      else if (Package == SOJ)
      {
        res = 0.023 * Math.Pow(Pins, 1.5);
      }
      else if (Package == VSOP)
      {
        res = 0.011 * Math.Pow(Pins, 1.47);
      }
      else if (Package == SSOP)
      {
        res = 0.013 * Math.Pow(Pins, 1.35);
      }
      else if (Package == TSSOP)
      {
        res = 0.011 * Math.Pow(Pins, 1.4);
      }
      else if (Package == TSOP_I_0_55)
      {
        res = 0.54 * Math.Pow(Pins, 0.4);
      }
      else if (Package == TSOP_I_0_5)
      {
        res = 1 * Math.Pow(Pins, 0.36);
      }
      else if (Package == TSOP_II_0_8)
      {
        res = 0.04 * Math.Pow(Pins, 1.2);
      }
      else if (Package == TSOP_II_0_65)
      {
        res = 0.042 * Math.Pow(Pins, 1.1);
      }
      else if (Package == TSOP_II_0_5)
      {
        res = 0.075 * Math.Pow(Pins, 0.9);
      }
      else if (Package == TSOP_II_0_4)
      {
        res = 0.13 * Math.Pow(Pins, 0.7);
      }
      else if (Package == PLCC || Package == CLCC || Package == MQUAD)
      {
        res = 0.021 * Math.Pow(Pins, 1.57);
      }
      else if (Package == PQFP_TQFP || Package == ED_QUAD_POWER_QUAD || Package == CQFP_CERQUAD || Package == MQFP_MQUAD)
      {
        // Bounds are inclusive and checked in rising order; 200 pins gives 23, and more than 280
        // pins gives 42.
        if (Pins <= 40)
        {
          res = 1.3;
        }
        else if (Pins <= 60)
        {
          res = 4.1;
        }
        else if (Pins <= 68)
        {
          res = 7.2;
        }
        else if (Pins <= 110)
        {
          res = 10.2;
        }
        else if (Pins <= 225)
        {
          res = 23;
        }
        else if (Pins <= 280)
        {
          res = 29;
        }
        else if (Pins <= 304)
        {
          res = 42;
        }
        else
        {
          res = 42;
        }
      }
      else if (Package == PBGA || Package == CBGA)
      {
        // E.g. 150 pins gives 16.6; counts above 280 give 51.3.
        if (Pins <= 80)
        {
          res = 11.4;
        }
        else if (Pins <= 160)
        {
          res = 16.6;
        }
        else if (Pins <= 280)
        {
          res = 26.6;
        }
        else if (Pins <= 400)
        {
          res = 51.3;
        }
        else
        {
          res = 51.3;
        }
      }
      else if (Package == SBGA)
      {
        // 580 pins or fewer gives 71; more gives 33.
        if (Pins <= 580)
        {
          res = 71;
        }
        else if (Pins <= 672)
        {
          res = 33;
        }
        else
        {
          res = 33;
        }
      }
      else if (Package == PDIL || Package == PDIL_CERDIP || Package == PPGA || Package == CPGA)
      {
        // E.g. 40 pins gives 9 + 3.6 = 12.6.
        res = 9 + 0.09 * Pins;
      }
      return res;
    }
    /// <summary>
    /// Exponential factor of temperature, with temp in °C shifted to kelvin by adding 273. It
    /// equals 1 at 55 °C for the first two codes and at 100 °C for the last two. Unknown codes
    /// follow ASGA_MMIC. E.g. BIPOLAR_BICMOS_HIGH_VOLTAGE at 85 °C gives exp(4640 × 0.000256) ≈
    /// 3.27.
    /// </summary>
    public static double CalculatePiT(int Technology, double temp)
    {
      double res = 0;
      if (Technology == MOS_BICMOS_LOW_VOLTAGE)
      {
        res = Math.Exp(3480 * (1.0 / 328 - 1.0 / (273 + temp)));
      }
      else if (Technology == BIPOLAR_BICMOS_HIGH_VOLTAGE)
      {
        res = Math.Exp(4640 * (1.0 / 328 - 1.0 / (273 + temp)));
      }
      else if (Technology == ASGA_NUMERICAL)
      {
        res = Math.Exp(3480 * (1.0 / 373 - 1.0 / (273 + temp)));
      }
      else if (Technology == ASGA_MMIC)
      {
        res = Math.Exp(4640 * (1.0 / 373 - 1.0 / (273 + temp)));
      }
      else
      {
        res = Math.Exp(4640 * (1.0 / 373 - 1.0 / (273 + temp)));
      }
      return res;
    }
    /// <summary>
    /// Scales the absolute gap between the substrate and package-material values, raised to 1.68,
    /// by 0.06. E.g. PTFE_GLASS (20) with CERAMIC (6.5) gives 0.06 × 13.5^1.68 ≈ 4.75.
    /// </summary>
    public static double CalculatePiA(int Substrate, int PackageMaterial)
    {
      return 0.06 * Math.Pow(Math.Abs(PARAM_SUBSTRATE_ICs_MOS_Asic[Substrate] - PARAM_MATERIAL_ICs_MOS_Asic[PackageMaterial]), 1.68);
    }
    /// <summary>
    /// Returns a temperature rise: PowerDiss times a package value that depends on the cooling
    /// coefficient and pin count. A DtComp greater than 0 is returned instead.
    /// </summary>
    public static double CalculateTj(int Package, int Pins, int Cooling, int Family, double PowerDiss, double DtComp)
    {
      double res = 0;
      double DtTjTc = 0;
      double TheoCoeff = 0;
      // Codes other than the four listed get 1.4, the same as natural convection.
      if (Cooling == NATURAL_CONVECTION)
      {
        TheoCoeff = 1.4;
      }
      else if (Cooling == SLIGHTLY_ASSISTED)
      {
        TheoCoeff = 1.2;
      }
      else if (Cooling == FAN_ASSISTED)
      {
        TheoCoeff = 1.0;
      }
      else if (Cooling == FORCED)
      {
        TheoCoeff = 0.7;
      }
      else
      {
        TheoCoeff = 1.4;
      }
      if (Package == SO_SOP || Package == POWER_SO || Package == SOJ)
      {
        DtTjTc = (0.28 + 0.72 * TheoCoeff) * (LEOS_COMPUTER + (1760.0 / (Pins + 3)));
      }
      else if (Package == TSOP_I_0_55 || Package == VSOP || Package == SSOP || Package == TSOP_I_0_5 ||
        Package == TSOP_II_0_8 || Package == TSOP_II_0_4 || Package == TSOP_II_0_65 || Package == TSOP_II_0_5)
      {
        // E.g. 44 pins with FAN_ASSISTED gives 1.0 × (20 + 2500/47) ≈ 73.2, so 0.5 W gives a rise
        // of about 36.6.
        DtTjTc = (0.4 + 0.6 * TheoCoeff) * (20 + (2500.0 / (Pins + 3)));
      }
      else if (Package == PDIL)
      {
        DtTjTc = (0.23 + 0.66 * TheoCoeff) * (LEOS_COMPUTER + (1520.0 / (Pins + 3)));
      }
      else if (Package == PDIL_CERDIP)
      {
        DtTjTc = (0.23 + 0.66 * TheoCoeff) * (LEOS_COMPUTER + (1520.0 / (Pins + 3)));
      }
      else if (Package == PLCC)
      {
        DtTjTc = (0.28 + 0.72 * TheoCoeff) * (LEOS_COMPUTER + (1600.0 / (Pins + 3)));
      }
      else if (Package == PBGA || Package == SBGA)
      {
        // The second factor falls with the square of the pin count.
        DtTjTc = (0.4 + 0.6 * TheoCoeff) * (6.6 + 1100000.0 / (Pins * Pins));
      }
      else if (Package == CPGA)
      {
        DtTjTc = (0.33 + 0.66 * TheoCoeff) * (LEOS_COMPUTER + (1440.0 / (Pins + 3)));
      }
      else if (Package == MQFP_MQUAD)
      {
        DtTjTc = (0.4 + 0.6 * TheoCoeff) * (27 + 2260.0 / (Pins + 3));
      }
      else
      {
        DtTjTc = (0.4 + 0.6 * TheoCoeff) * (27 + 2260.0 / (Pins + 3));
      }
      res = PowerDiss * DtTjTc;
      if (DtComp > 0)
      {
        res = DtComp;
      }
      return res;
    }
    /// <summary>
    /// Uses ni^0.76 up to 8760 and 1.7 × ni^0.6 above it; e.g. 10000 gives 1.7 × 251.2 ≈ 427.
    /// </summary>
    public static double CalculatePiN(double ni)
    {
      if (ni <= 24 * 365)
      {
        return Math.Pow(ni, 0.76);
      }
      else
      {
        return 1.7 * Math.Pow(ni, 0.60);
      }
    }
    /// <summary>
    /// Returns 0 for OTHER_ENVIRONMENTS and 1 for any other value; it does not check the range.
    /// </summary>
    public static double CalculatePiI(int Environment)
    {
      double res = 0;
      if (Environment != OTHER_ENVIRONMENTS)
      {
        res = 1;
      }
      return res;
    }
  }
}
