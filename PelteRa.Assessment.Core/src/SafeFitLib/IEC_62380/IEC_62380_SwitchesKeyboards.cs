using System;

namespace SafeFitLib.IEC_62380 {
/// <summary>
/// Holds all the reliability algorithms for electrical switches ans keyboards.
/// </summary>
public class IEC_62380_SwitchesKeyboards
{

        /// <summary>
        /// Type1 Switches
        /// </summary>
        public const int TYPE1_TOGGLE_SWITCHES = 0;

        /// <summary>
        /// Type1 Switches
        /// </summary>
        public const int TYPE1_PUSH_BUTTON_SWITCHES = 1;

        /// <summary>
        /// Type1 Switches
        /// </summary>
        public const int TYPE1_KEYBOARDS = 2;

        /// <summary>
        /// Type1 Switches
        /// </summary>
        public const int TYPE1_ROTARY_SWITCHES = 3;


        /// <summary>
        /// Type2 (N)
        /// Attention: Type2 do not depends on P (not defined)!
        /// </summary>
        public const int TYPE2_REVERSIBLE = 0;

        /// <summary>
        /// Type2 (N)
        /// Attention: Type2 do not depend on Tj (not defined)!
        /// </summary>
        public const int TYPE2_OTHER_CONMUTATIONS = 1;

        /// <summary>
        /// Type2 (N)
        /// Attention: Type2 do not depend on Tj (not defined)!
        /// </summary>
        public const int TYPE2_KEYBOARDS = 2;

        /// <summary>
        /// Implements IEC_62380 algorithm for switches and keyboards.
        /// </summary>
        /// <param name="type1">Switch Type. 
        /// <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.TYPE1_TOGGLE_SWITCHES"/>, 
        /// <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.TYPE1_ROTARY_SWITCHES"/>, 
        /// <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.TYPE1_KEYBOARDS"/>, 
        /// <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.TYPE1_PUSH_BUTTON_SWITCHES"/></param>
        /// <param name="type2">Montage type 
        /// <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.TYPE2_REVERSIBLE"/>,
        /// <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.TYPE2_OTHER_CONMUTATIONS"/>,
        /// <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.TYPE2_KEYBOARDS"/></param>
        /// <param name="nContacts">Number of contacts.</param>
        /// <param name="Dti">Array that corresponds to the different mission phases that defines the temperature cycling effect.</param>
        /// <param name="ni">Number of ON/OFF per hour. This number may be calculated with the function <c>CalculateNi()</c>.</param>
        /// <param name="dormant">Not used for this component type.</param>
        /// <returns>The FIT (failures in one billion hours)</returns>
        public static double ComputeFIT(int type1, int type2, int nContacts, double[] Dti, double[] ni, bool[] dormant)
        {

            // A null mission-profile array yields NaN instead of an exception, so callers must
            // test the result with double.IsNaN.
            if (Dti == null || ni == null)
                return Double.NaN;

            // An empty profile is also NaN rather than the bare base rate that an empty sum would
            // give.
            if (Dti.Length == 0 || ni.Length == 0)
                return Double.NaN;

            // Dti and ni are read pairwise by index, so each mission phase needs one entry in each
            // array.
            if (Dti.Length != ni.Length)
                return Double.NaN;

            // FIT = L0 * N * (1 + 0.0027 * sum(Pin * Dti^0.68)). For example, a toggle switch
            // (1.5) with a reversible montage of 2 contacts (N = 4) and no phases contributing
            // gives 6.
            double L0 = CalculateL0(type1);
            double N = CalculateN(type2, nContacts);
            double sum = 0.0;
            // The dormant flags are never read, so dormant phases count exactly like active ones.
            for (int i = 0; i < Dti.Length; i++)
            {
                double Pin = CalculatePin(ni[i]);
                // The Dti^0.68 term is NaN for a negative temperature swing, and that NaN carries
                // through to the FIT result.
                sum += Pin * Math.Pow(Dti[i], 0.68);
            }
            // The leading 1.0 keeps a base rate when every phase has zero cycling, so the result
            // is L0 * N.
            sum = 1.0 + 0.0027 * sum;
            double FIT = L0 * N * sum;

            return FIT;
        }

        /// <summary>
        /// Step 2 – Type1 (L0)
        /// </summary>
        /// <param name="type1">See <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.ComputeFIT(int, int, int, double[], double[], bool[])">ComputeFIT</see></param>
        public static double CalculateL0(int type1)
        {
            // Every type1 value other than rotary takes 1.5, including out-of-range values, which
            // are not rejected.
            if (type1 == IEC_62380_SwitchesKeyboards.TYPE1_ROTARY_SWITCHES)
                return 2.5;
            return 1.5;
        }

        /// <summary>
        /// Step 3 – Type2 (N)
        /// </summary>
        /// <param name="type2">See <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.ComputeFIT(int, int, int, double[], double[], bool[])">ComputeFIT</see></param>
        /// <param name="nContacts">Number of contacts. See <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.ComputeFIT(int, int, int, double[], double[], bool[])">ComputeFIT</see></param>
        public static double CalculateN(int type2, int nContacts)
        {
            // Reversible montage counts each contact twice. For example, 3 contacts gives N = 6.
            if (type2 == IEC_62380.IEC_62380_SwitchesKeyboards.TYPE2_REVERSIBLE)
                return 2.0 * nContacts;
            if (type2 == IEC_62380.IEC_62380_SwitchesKeyboards.TYPE2_OTHER_CONMUTATIONS)
                return 1.0 * nContacts;
            if (type2 == IEC_62380.IEC_62380_SwitchesKeyboards.TYPE2_KEYBOARDS)
                return 1.0 * nContacts;

            // Unlike type1, an unknown type2 throws an exception rather than falling back to a
            // default.
            throw new ArgumentException("Invalid Type2 value " + type2);
        }

        /// <summary>
        /// Step 5 - Pin
        /// </summary>
        /// <param name="ni">Number of ON/OFF per hour.  See
        /// <see cref="SafeFitLib.IEC_62380.IEC_62380_SwitchesKeyboards.ComputeFIT(int, int, int, double[], double[], bool[])">ComputeFIT</see></param>
        public static double CalculatePin(double ni)
        {
            // 8760 is the number of hours in a non-leap year. Below it the exponent is 0.76, above
            // it the curve is flatter at 1.7 * ni^0.6. Both branches give about 1000 near ni =
            // 8760, so the function is roughly continuous there.
            if (ni <= 8760)
                return Math.Pow(ni, 0.76);

            return 1.7 * Math.Pow(ni, 0.6);
        }
}
}
