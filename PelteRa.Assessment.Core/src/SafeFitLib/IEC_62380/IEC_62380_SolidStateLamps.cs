/*
 * Returns a fixed base rate of 2 scaled by a thermal-cycling factor. After
 * Helper.MissionProfileCheck passes, each phase adds CalculatePiN(ni) * Dti^0.68 to a sum, and the
 * result is 2 * (1 + 0.0027 * sum), so a profile with no cycling gives exactly 2.
 */
using System;


namespace SafeFitLib.IEC_62380
{
    public class IEC_62380_SolidStateLamps
    {
        public static double ComputeFIT(double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant)
        {
            if ( ! Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            double PiN = 0.0;
            for (Int32 i = 0; i < Dti.Length; i++)
            {
                double Pin = CalculatePiN(ni[i]);
                PiN += Pin * Math.Pow(Dti[i], 0.68);
            }

            PiN = 1 + 0.0027 * PiN;

            return 2.0 * PiN;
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


    }
}
