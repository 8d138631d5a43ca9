/*
 * Validates a mission profile before any FIT model runs. Tamb and ti must be non-null, non-empty
 * and of equal length, and so must Dti and ni; otherwise the method returns false.
 */
namespace SafeFitLib.IEC_62380
{
    internal static class Helper
    {
        public static bool MissionProfileCheck(double[] Tamb, double[] Dti, double[] ti, double[] ni)
        {
            if (Tamb == null || ti == null) return false;
            if (Tamb.Length == 0 || ti.Length == 0) return false;
            if (Tamb.Length != ti.Length) return false;
            if (Dti == null || ni == null) return false;
            if (Dti.Length == 0 || ni.Length == 0) return false;
            if (Dti.Length != ni.Length) return false;

            return true;
        }
    }
}
