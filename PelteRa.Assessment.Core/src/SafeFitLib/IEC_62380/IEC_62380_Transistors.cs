using System;

namespace SafeFitLib.IEC_62380 {

/// <summary>
/// Holds all the reliability algorithms for transistors except IGBT.
/// </summary>
public class IEC_62380_Transistors
{
    /// <summary>
    /// Low power usage
    /// </summary>
    public const int LOW_POWER = 0;

    /// <summary>
    /// High power usage
    /// </summary>
    public const int HIGH_POWER = 1;

    /// <summary>
    /// Bipolar type
    /// </summary>
    public const int BIPOLAR = 0;

    /// <summary>
    /// GaAs Bipolar type
    /// </summary>
    public const int GaAs_BIPOLAR = 1;

    /// <summary>
    /// MOS type
    /// </summary>
    public const int MOS = 2;

    /// <summary>
    /// IGBT type
    /// </summary>
    public const int IGBT = 3;

    /// <summary>
    /// FET type
    /// </summary>
    public const int FET = 4;

    /// <summary>
    /// GaAs FET type
    /// </summary>
    public const int GaAs_FET = 5;

    /// <summary>
    /// Computer protection interface
    /// </summary>
    public const int COMPUTER = 0;

    /// <summary>
    /// TELECOM_SWITCHING protection interface
    /// </summary>
    public const int TELECOM_SWITCHING = 1;

    /// <summary>
    /// TELECOM_TRANSMITING protection interface
    /// </summary>
    public const int TELECOM_TRANSMITING_ACCESS = 2;

    /// <summary>
    /// TELECOM_SUBSCRIBER protection interface
    /// </summary>
    public const int TELECOM_SUBSCRIBER = 3;

    /// <summary>
    /// RAILWAY_PAYPHONE protection interface
    /// </summary>
    public const int RAILWAY_PAYPHONE = 4;

    /// <summary>
    /// CIVILIAN_AVIONICS protection interface
    /// </summary>
    public const int CIVILIAN_AVIONICS = 5;

    /// <summary>
    /// VOLTAGE_SUPPLY_CONVERTERS protection interface
    /// </summary>
    public const int VOLTAGE_SUPPLY_CONVERTERS = 6;

    /// <summary>
    /// NON_INTERFACE protection interface
    /// </summary>
    public const int NON_INTERFACE = 7;

    /// <summary>
    /// Used just for testing parameter boundaries.
    /// </summary>
    public const int Max_Electrical_Environments = 8;

    /// <summary>
    /// Computer LEOS
    /// </summary>
    public const double LEOS_COMPUTER = 10;

    /// <summary>
    /// TELECOM_SWITCHING LEOS
    /// </summary>
    public const double LEOS_TELECOM_SWITCHING = 15;

    /// <summary>
    /// TELECOM_TRANSMITING LEOS
    /// </summary>
    public const double LEOS_TELECOM_TRANSMITING_ACCESS = 40;

    /// <summary>
    /// TELECOM_SUBSCRIBER LEOS
    /// </summary>
    public const double LEOS_TELECOM_SUBSCRIBER = 70;

    /// <summary>
    /// RAILWAY_PAYPHONE LEOS
    /// </summary>
    public const double LEOS_RAILWAY_PAYPHONE = 100;

    /// <summary>
    /// CIVILIAN_AVIONICS LEOS
    /// </summary>
    public const double LEOS_CIVILIAN_AVIONICS = 20;

    /// <summary>
    /// VOLTAGE_SUPPLY_CONVERTERS LEOS
    /// </summary>
    public const double LEOS_VOLTAGE_SUPPLY_CONVERTERS = 40;

    /// <summary>
    /// NON_INTERFACE LEOS
    /// </summary>
    public const double LEOS_NON_INTERFACE = 0;

    /// <summary>
    /// Computer PiI
    /// </summary>
    public const double PII_COMPUTER = 1;

    /// <summary>
    /// TELECOM_SWITCHING PiI
    /// </summary>
    public const double PII_TELECOM_SWITCHING = 1;

    /// <summary>
    /// TELECOM_TRANSMITING PiI
    /// </summary>
    public const double PII_TELECOM_TRANSMITING_ACCESS = 1;

    /// <summary>
    /// TELECOM_SUBSCRIBER PiI
    /// </summary>
    public const double PII_TELECOM_SUBSCRIBER = 1;

    /// <summary>
    /// RAILWAY_PAYPHONE PiI
    /// </summary>
    public const double PII_RAILWAY_PAYPHONE = 1;

    /// <summary>
    /// CIVILIAN_AVIONICS PiI
    /// </summary>
    public const double PII_CIVILIAN_AVIONICS = 1;

    /// <summary>
    /// VOLTAGE_SUPPLY_CONVERTERS PiI
    /// </summary>
    public const double PII_VOLTAGE_SUPPLY_CONVERTERS = 1;

    /// <summary>
    /// NON_INTERFACE PiI
    /// </summary>
    public const double PII_NON_INTERFACE = 0;

    /// <summary>
    /// This array is indexed by the environment constant, so its order must follow
    /// COMPUTER..NON_INTERFACE (0..7). An index of 8 or more throws IndexOutOfRangeException.
    /// </summary>
    private static readonly double[] PARAM_LEOS =
    {
        // Environment - LEOS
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
    /// This array must keep the same index order as PARAM_LEOS. NON_INTERFACE has a zero PiI, which
    /// removes the overstress term for that environment.
    /// </summary>
    private static readonly double[] PARAM_PII =
    {
        // Environment - PII
        PII_COMPUTER,
        PII_TELECOM_SWITCHING,
        PII_TELECOM_TRANSMITING_ACCESS,
        PII_TELECOM_SUBSCRIBER,
        PII_RAILWAY_PAYPHONE,
        PII_CIVILIAN_AVIONICS,
        PII_VOLTAGE_SUPPLY_CONVERTERS,
        PII_NON_INTERFACE
    };

    /// <summary>
    /// TO-18 Metal Can (with Tab)
    /// </summary>
    public const int TO_18 = 0;

    /// <summary>
    /// TO-39 Metal Can
    /// </summary>
    public const int TO_39 = 1;

    /// <summary>
    /// TO-92 Plastic
    /// </summary>
    public const int TO_92 = 2;

    /// <summary>
    /// SOT-23
    /// </summary>
    public const int SOT_23 = 3;

    /// <summary>
    /// SOT-143
    /// </summary>
    public const int SOT_143 = 4;

    /// <summary>
    /// SOT-223
    /// </summary>
    public const int SOT_223 = 5;

    /// <summary>
    /// SOT-323
    /// </summary>
    public const int SOT_323 = 6;

    /// <summary>
    /// SOT-343
    /// </summary>
    public const int SOT_343 = 7;

    /// <summary>
    /// SOT-346
    /// </summary>
    public const int SOT_346 = 8;

    /// <summary>
    /// SOT-363
    /// </summary>
    public const int SOT_363 = 9;

    /// <summary>
    /// SOT-457
    /// </summary>
    public const int SOT_457 = 10;

    /// <summary>
    /// SOT-89
    /// </summary>
    public const int SOT_89 = 11;

    /// <summary>
    /// SOT-32/TO 126
    /// </summary>
    public const int SOT_32_TO_126 = 12;

    /// <summary>
    /// SOT-82
    /// </summary>
    public const int SOT_82 = 13;

    /// <summary>
    /// DPACK/SOT428
    /// </summary>
    public const int DPACK_SOT428 = 14;

    /// <summary>
    /// D2PACK
    /// </summary>
    public const int D2PACK = 15;

    /// <summary>
    /// TO-220
    /// </summary>
    public const int TO_220 = 16;

    /// <summary>
    /// TO-218/SOT 93
    /// </summary>
    public const int TO_218_SOT_93 = 17;

    /// <summary>
    /// TO-247
    /// </summary>
    public const int TO_247 = 18;

    /// <summary>
    /// ISOTOP
    /// </summary>
    public const int ISOTOP = 19;

    /// <summary>
    /// SOT-90B
    /// </summary>
    public const int SOT_90B = 20;

    /// <summary>
    /// SO-8
    /// </summary>
    public const int SO_8 = 21;

    /// <summary>
    /// DO-34/DO-204AG
    /// </summary>
    public const int DO_34_DO_204AG = 22;

    /// <summary>
    /// DO-35/DO-204AH
    /// </summary>
    public const int DO_35_DO_204AH = 23;

    /// <summary>
    /// DO-41/DO-204AL glass
    /// </summary>
    public const int DO_41_DO_204AL_glass = 24;

    /// <summary>
    /// DO-41/DO-204AL plastic
    /// </summary>
    public const int DO_41_DO_204AL_plastic = 25;

    /// <summary>
    /// F-126
    /// </summary>
    public const int F_126 = 26;

    /// <summary>
    /// microMelf
    /// </summary>
    public const int micromelf = 27;

    /// <summary>
    /// SOD-80/minimelf
    /// </summary>
    public const int SOD_80_minimelf = 28;

    /// <summary>
    /// Melf
    /// </summary>
    public const int melf = 29;

    /// <summary>
    /// SOD-110
    /// </summary>
    public const int SOD_110 = 30;

    /// <summary>
    /// SOD-123
    /// </summary>
    public const int SOD_123 = 31;

    /// <summary>
    /// SOD-323
    /// </summary>
    public const int SOD_323 = 32;

    /// <summary>
    /// SOD-523
    /// </summary>
    public const int SOD_523 = 33;

    /// <summary>
    /// SMA
    /// </summary>
    public const int SMA = 34;

    /// <summary>
    /// SMB/DO-214
    /// </summary>
    public const int SMB_DO_214 = 35;

    /// <summary>
    /// SMC/DO-215
    /// </summary>
    public const int SMC_DO_215 = 36;

    /// <summary>
    /// DO-220
    /// </summary>
    public const int DO_220 = 37;

    /// <summary>
    /// SOD-15
    /// </summary>
    public const int SOD_15 = 38;

    /// <summary>
    /// The maximum valid package code.
    /// </summary>
    public const int Max_Packages = 39;

    /// <summary>
    /// TO-18 Metal Can (with Tab) LB value.
    /// </summary>
    public const double LB_TO_18 = 1;

    /// <summary>
    /// TO-39 Metal Can LB value.
    /// </summary>
    public const double LB_TO_39 = 2;

    /// <summary>
    /// TO-92 Plastic LB value.
    /// </summary>
    public const double LB_TO_92 = 1;

    /// <summary>
    /// SOT-23 LB value.
    /// </summary>
    public const double LB_SOT_23 = 1;
    /// <summary>
    /// The LB values here are listed in the same order as the package codes; only PARAM_LB fixes
    /// which value each index gets.
    /// </summary>
    public const double LB_SOT_143 = 1;
    public const double LB_SOT_223 = 3.4D;
    public const double LB_SOT_323 = 0.8D;
    public const double LB_SOT_343 = 0.8D;
    public const double LB_SOT_346 = 1;

    /// <summary>
    /// SOT-363 LB value.
    /// </summary>
    public const double LB_SOT_363 = 0.8D;
    public const double LB_SOT_457 = 1.1D;
    public const double LB_SOT_89 = 2;
    public const double LB_SOT_32_TO_126 = 5.3D;
    public const double LB_SOT_82 = 5.3D;
    public const double LB_DPACK_SOT428 = 5.1D;
    public const double LB_D2PACK = 5.7D;
    public const double LB_TO_220 = 5.7D;
    public const double LB_TO_218_SOT_93 = 6.9D;
    public const double LB_TO_247 = 6.9D;
    public const double LB_ISOTOP = 20;
    public const double LB_SOT_90B = 4.1D;
    public const double LB_SO_8 = 4.5D;
    public const double LB_DO_34_DO_204AG = 2.5D;
    public const double LB_DO_35_DO_204AH = 2.5D;
    public const double LB_DO_41_DO_204AL_glass = 2.5D;
    public const double LB_DO_41_DO_204AL_plastic = 1;

    /// <summary>
    /// F-126 LB value.
    /// </summary>
    public const double LB_F_126 = 1;
    public const double LB_micromelf = 2.5D;
    public const double LB_SOD_80_minimelf = 2.5D;
    public const double LB_melf = 5;
    public const double LB_SOD_110 = 0.8D;
    public const double LB_SOD_123 = 1;
    public const double LB_SOD_323 = 0.7D;
    public const double LB_SOD_523 = 0.5D;
    public const double LB_SMA = 1.8D;
    public const double LB_SMB_DO_214 = 2.4D;
    public const double LB_SMC_DO_215 = 5.1D;
    public const double LB_DO_220 = 5.7D;
    public const double LB_SOD_15 = 5.1D;

    /// <summary>
    /// Position i must hold the LB value for package code i (0..38). Adding a package means adding
    /// its constant, raising Max_Packages and appending the value here at the same index.
    /// </summary>
    private static readonly double[] PARAM_LB =
    {
        // Packages index - LB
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
    /// Implements IEC_62380 algorithm for transistors and protection diodes with power and voltage values.
    /// </summary>
    /// <param name="Type">Transistor type. See <see cref="BIPOLAR"/>.</param>
    /// <param name="PowerType">Power type. See <see cref="HIGH_POWER"/>.</param>
    /// <param name="Environment">Electrical environment. See <see cref="TELECOM_SWITCHING"/>.</param>
    /// <param name="Package">See <see cref="TO_18"/> to know available packges.</param>
    /// <param name="MaxVds">Maximum operational drain-source voltage. For bipolar and IGBT types, this value corresponds to maximum operational collector-emitter voltage.</param>
    /// <param name="MinSpecVds">Minal supported drain-source voltage gathered from manufacturer. For bipolar and IGBT types, this value corresponds to minimal specified collector-emitter voltage.</param>
    /// <param name="MaxVgs">Maximum gate-source operational voltage. Not used for bipolar and IGBT types.</param>
    /// <param name="MinSpecVgs">Minimum specified gate-source voltage gathered from manufacturer. Not used for bipolar and IGBT types. </param>
    /// <param name="MaxVce">Maximum collector-emitter operational voltage. Used just for bipolar types.</param>
    /// <param name="MinSpecVce">Minimum specified collector-emitter voltage gathered from manufacturer. Used just for bipolar types.</param>
    /// <param name="P">Dissipated power (W). </param>
    /// <param name="Rja">Thermal resistence junction-ambient. If DtComp is specified with a positive value different than zero, then this value is discarded, otherwise it is used to estimate thermal dissipation.</param>
    /// <param name="Tamb">An array that defines the different environment temperatures within mission profile.</param>
    /// <param name="ti">An array that defines the time duration of environment temperature effect.</param>
    /// <param name="Dti">An array that defines the temperature cycling thath leads to thermal change effect.</param>
    /// <param name="ni">An array that corresponds to the number of ON/OFF during a specified interval.</param>
    /// <param name="dormant">An array that corresponds to the periods which the circuit is dormant.</param>
    /// <param name="DtComp">Provide a value greater then zero to use manufacturer value for thermal dissipation.</param>
    /// <returns>The failure rate expressed in FIT (failures/1.0E9 hours).</returns>
    public static double ComputeFIT(int Type, int PowerType, int Environment, int Package,
        double MaxVds, double MinSpecVds, double MaxVgs, double MinSpecVgs, double MaxVce, double MinSpecVce, double P, double Rja,
        double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant, double DtComp)
    {

        // Any profile rejected by Helper.MissionProfileCheck returns NaN. The dormant array is not
        // covered by that check and is indexed over Dti.Length below.
        if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            return Double.NaN;

        // Step 1 PiS
        double PiS = CalculatePiS(Type, MaxVds, MinSpecVds, MaxVgs, MinSpecVgs, MaxVce, MinSpecVce);

        // Step 2 L0
        double L0 = CalculateL0(PowerType, Type);

        // Step 3 PiI
        double PiI = CalculatePiI(Environment);

        // Step 4 LEOS
        double LEOS = CalculatelEOS(Environment);

        // Step 5 LB
        double LB = CalculateLB(Package);

        ////////// Step 8 λ underlined/////////////////
        double lambda_underlined = 0.0;
        ///////////////////////////////////////////////
        // Step 6 Ti
        for (int i = 0; i < Tamb.Length; i++)
        {
            // The temperature rise is added to each ambient temperature. DtComp, when positive,
            // replaces P*Rja. For example, Tamb 40 with P = 0.5 W and Rja = 100 gives tj = 90.
            double tj = Tamb[i] + CalculateTj(P, Rja, DtComp);
            double PiT = CalculatePiT(Type, tj);
            // ti weights each phase, so the ti values are expected to be fractions of the mission
            // that add up to 1.
            lambda_underlined += PiT * ti[i];
        }

        // PiS and L0 are applied once after the loop because they do not depend on the phase.
        lambda_underlined = PiS * L0 * lambda_underlined;

        ////////////////////////////////////////////////
        // Step 7 λ overline
        double lambda_overline = 0;
        for (int i = 0; i < Dti.Length; i++)
        {
            double PiN = CalculatePiN(ni[i]);
            double tj2 = 0;
            // The dormant array must be at least as long as Dti, or this line throws
            // IndexOutOfRangeException.
            if (dormant[i] == false)
                tj2 = Dti[i] + CalculateTj(P, Rja, DtComp) / 3.0;
            else
                tj2 = Dti[i];

            // A negative tj2 to the power 0.68 is NaN and propagates into the FIT result.
            lambda_overline += PiN * Math.Pow(tj2, 0.68);
        }

        // The package factor LB scales only the thermal-cycling term.
        lambda_overline = 0.00275 * lambda_overline * LB;

        /////////////////////////////////////
        // Step 9 λ double prime
        double lambda_double_prime = PiI * LEOS;

        /////////////////////////////////////

        double FIT = lambda_underlined + lambda_overline + lambda_double_prime;

        // The FIT is the sum of three terms: the die term, the package term and the overstress
        // term PiI*LEOS. For example, COMPUTER gives a fixed overstress term of 10.
        return FIT;
    }

    /// <summary>
    /// Used on lambda overline
    /// </summary>
    /// <param name="ni">Number of ON-OFF per hour. Value gathered from mission phase.</param>
    public static double CalculatePiN(double ni)
    {
        // The same split at 8760 is used as for switches. The two branches give about 1000 near
        // that point, so there is no large jump.
        if (ni <= 8760)
            return Math.Pow(ni, 0.76);

        return 1.7 * Math.Pow(ni, 0.6);
    }

    /// <summary>
    /// Junction temperature.
    /// </summary>
    public static double CalculateTj(double P, double Rja, double DtComp)
    {
        double tj = 0;
        // A zero or negative DtComp falls back to P*Rja. This means a measured rise of exactly 0
        // cannot be entered.
        if (DtComp > 0)
            tj = DtComp;
        else
            tj = P * Rja;

        return tj;
    }

    /// <summary>
    /// Step 1 - PiS Calculation
    /// </summary>
    /// <param name="Type">Transistor type</param>
    /// <param name="MaxVds">Maximum operational drain-source voltage. For bipolar and IGBT types, this value corresponds to maximum operational collector-emitter voltage.</param>
    /// <param name="MinSpecVds">Minal supported drain-source voltage gathered from manufacturer. For bipolar and IGBT types, this value corresponds to minimal specified collector-emitter voltage.</param>
    /// <param name="MaxVgs">Maximum gate-source operational voltage. Not used for bipolar and IGBT types.</param>
    /// <param name="MinSpecVgs">Minimum specified gate-source voltage gathered from manufacturer. Not used for bipolar and IGBT types.</param>
    /// <param name="MaxVce">Maximum collector-emitter operational voltage. Used just for bipolar types.</param>
    /// <param name="MinSpecVce">Minimum specified collector-emitter voltage gathered from manufacturer. Used just for bipolar types.</param>
    public static double CalculatePiS(int Type, double MaxVds, double MinSpecVds, double MaxVgs, double MinSpecVgs, double MaxVce, double MinSpecVce)
    {
        if (Type == BIPOLAR || Type == GaAs_BIPOLAR)
        {
            // A missing or non-positive specification is treated as a stress ratio of 1, which is
            // the worst case, giving 0.22*e^1.7 ≈ 1.2.
            if (MinSpecVce <= 0)
                return 0.22 * Math.Exp(1.7);

            double VceVceSpec = MaxVce / MinSpecVce;
            return 0.22 * Math.Exp(1.7 * VceVceSpec);
        }
        else if (Type == GaAs_FET || Type == MOS || Type == IGBT || Type == FET)
        {
            // For FET-like types a non-positive specification gives a ratio of 0, so that factor
            // is only 0.22. This is the opposite default to the bipolar case above.
            double VdsVdsSpec = (MinSpecVds <= 0) ? 0 : MaxVds / MinSpecVds;
            double VgsVgsSpec = (MinSpecVgs <= 0) ? 0 : MaxVgs / MinSpecVgs;
            double VdsFator = 0.22 * Math.Exp(1.7 * VdsVdsSpec);
            // The gate-voltage stress carries a steeper exponent (3) than the drain-voltage stress
            // (1.7).
            double VgsFator = 0.22 * Math.Exp(3 * VgsVgsSpec);
            // Both factors multiply. With both specifications missing, PiS = 0.22 * 0.22 ≈ 0.048.
            return VdsFator * VgsFator;
        }
        else
            throw new ArgumentException();
    }
    
    /// <summary>
    /// Step 2 – L0 Calculation.
    /// </summary>
    /// <param name="powerType">Power type. See <see cref="HIGH_POWER"/>.</param>
    /// <param name="Type">Transistor type. See <see cref="BIPOLAR"/>.</param>
    public static double CalculateL0(int powerType, int Type)
    {
        // The GaAs types take lower base rates and are checked before the switch, which does not
        // list them.
        if (Type == GaAs_BIPOLAR || Type == GaAs_FET)
        {
            if (powerType == LOW_POWER)
                return 0.3;

            if (powerType == HIGH_POWER)
                return 1;

            throw new ArgumentException();
        }

        // An unknown transistor type or power type throws here.
        switch (Type)
        {
            case BIPOLAR:
            case MOS:
            case FET:
            case IGBT:
                if (powerType == LOW_POWER)
                    return 0.75;

                if (powerType == HIGH_POWER)
                    return 2;

                throw new ArgumentException();

            // This also rejects IGBT-adjacent codes above GaAs_FET, since codes outside 0..5 reach
            // this default.
            default: throw new ArgumentException();
        }
    }

    /// <summary>
    /// Step 6 - Ti calculation.
    /// </summary>
    /// <param name="Type">Transistor type. See <see cref="BIPOLAR"/>.</param>
    /// <param name="tj">Equipment temperature.</param>
    public static double CalculatePiT(int Type, double tj)
    {

        double Ea;
        // GaAs_FET shares the bipolar activation constant, not the other FET constant.
        if (Type == BIPOLAR || Type == GaAs_BIPOLAR || Type == GaAs_FET)
            Ea = 4640.0;
        else if (Type == MOS || Type == IGBT || Type == FET)
            Ea = 3480.0;
        else throw new ArgumentException();

        // This is an Arrhenius factor referenced to 100 °C (373 K), so PiT is 1 at tj = 100. For
        // example, MOS at 60 °C gives about exp(3480 * (1/373 - 1/333)) ≈ 0.33.
        return Math.Exp(Ea * (1.0 / 373.0 - 1.0 / (tj + 273.0)));
    }

    /// <summary>
    /// Step 3 - PiI calculation.
    /// </summary>
    /// <param name="ProtectionInterface">The electrical environment. See <see cref="TELECOM_SWITCHING"/>.</param>
    public static double CalculatePiI(int ProtectionInterface)
    {
        // There is no range check; an environment outside 0..7 throws IndexOutOfRangeException.
        return PARAM_PII[ProtectionInterface];

    }

    /// <summary>
    /// Step 5 - Calculate LEOS
    /// </summary>
    /// <param name="ProtectionInterface">The electrical environment. See <see cref="TELECOM_SWITCHING"/>.</param>
    public static double CalculatelEOS(int ProtectionInterface)
    {

        // There is no range check; this uses the same indexing rule as CalculatePiI.
        return PARAM_LEOS[ProtectionInterface];
    }

    /// <summary>
    /// Step 4 – LB Calculation.
    /// </summary>
    /// <param name="package">Component package. See <see cref="TO_18"/> to know available packges.</param>
    public static double CalculateLB(int package)
    {
        // There is no range check; a package outside 0..38 throws IndexOutOfRangeException.
        return PARAM_LB[package];
    }
}
}
