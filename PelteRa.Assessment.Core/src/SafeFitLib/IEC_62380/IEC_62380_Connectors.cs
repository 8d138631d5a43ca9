using System;

namespace SafeFitLib.IEC_62380
{
    /// <summary>
    /// This class implements the model for Connectors from IEC TR62380
    /// </summary>
    public class IEC_62380_Connectors
    {
        /// <summary>
        /// Connector type codes; CalculateL0 throws ArgumentException for anything other than 0..2.
        /// </summary>
        public const int TYPE_CIRCULAR_AND_RECTANGULAR = 0;
        public const int TYPE_COAXIAL = 1;
        public const int TYPE_PCB_AND_SOCKET = 2;
        public const int Max_Connectors_Types = 3;

        /// <summary>
        /// Contact surface codes; CalculatepiM throws ArgumentException for anything other than
        /// 0..3.
        /// </summary>
        public const int CONTACT_GOLD = 0;
        public const int CONTACT_SILVER = 1;
        public const int CONTACT_TIN = 2;
        public const int CONTACT_OTHER = 3;
        public const int Max_Contact_Surfaces = 4;
        /// <summary>
        /// Calculates the FIT rate for the given parameters.
        /// This method implements the Connectors FIT model from IEC TR62380.
        /// </summary>
        /// <param name="Type">Connector type</param>
        /// <param name="ContactMaterial"> Contact Material</param>
        /// <param name="ActiveContacts">Active Contacts</param>
        /// <param name="Current">Current</param>
        /// <param name="NominalCurrent">Nominal Current</param>
        /// <param name="Tamb">Time share ambient temperature</param>
        /// <param name="ti">Time share percentage</param>
        /// <param name="Dti">Timesharing activation period</param>
        /// <param name="ni">Number of power on actions per Dti</param>
        /// <param name="dormant">Indicates whether a mission segment is dormant or not</param>
        /// <returns>The Connectors FIT value, NaN if mission profile is not valid</returns>
        public static double ComputeFIT(int Type, int ContactMaterial,int ActiveContacts, double Current, double NominalCurrent, double[] Tamb, double[] ti, double[] Dti, double[] ni, Boolean[] dormant)
        {
            // Returns NaN for a malformed profile; an invalid Type or ContactMaterial instead
            // throws from the factor methods.
            if (!Helper.MissionProfileCheck(Tamb, Dti, ti, ni)) return Double.NaN;

            double l0 = CalculateL0(Type);
            double piC = CalculatepiC(Type, ActiveContacts);
            double piM = CalculatepiM(ContactMaterial);
            double piI = CalculatepiI(Current, NominalCurrent);

            // calculate the mission average temperature
            double Average_Temp = 0;
            double sum_ti = 0;
            // Unlike capacitors, connectors use one Pi_T taken at the time-weighted mean
            // temperature, not a weighted mean of per-segment Pi_T values.
            for (int i = 0; i < Tamb.Length; i++)
            {
                sum_ti += ti[i];
                Average_Temp += Tamb[i] * ti[i];
            }

            // Normalization of the average temperature        
            Average_Temp /= sum_ti;

            double piT = CalculatePiT(Average_Temp);
            double powered_FIT = l0 * piT * piC * piM * piI;

            double accumulated_dormant_time_FIT = 0;
            for (int i = 0; i < Dti.Length; i++)
            {
                double PiN = CalculatePiN(ni[i]);

                // The dormant flags are ignored here; every segment uses its raw Dti.
                accumulated_dormant_time_FIT += (PiN * Math.Pow(Dti[i], 0.68));
            }
            // Combined as a multiplier on the powered rate: 1 + 0.0027 × Σ Pi_N·Dti^0.68. A sum of
            // 100 makes the multiplier 1.27.
            accumulated_dormant_time_FIT = 1 + 0.0027 * accumulated_dormant_time_FIT;

            return powered_FIT * accumulated_dormant_time_FIT;
        }

        public static double CalculatePiN(double ni)
        {
            double pi_n;
            if (ni <= 8760)
            {
                pi_n = Math.Pow(ni, 0.76);
            }
            else
            {
                pi_n = 1.7 * Math.Pow(ni, 0.6);
            }
            return pi_n;
        }

        public static double CalculateL0(int Type)
        {
            if (Type == TYPE_CIRCULAR_AND_RECTANGULAR)
            {
                return 0.5;
            }
            else if (Type == TYPE_COAXIAL)
            {
                return 0.7;
            }
            else if (Type == TYPE_PCB_AND_SOCKET)
            {
                return 1.0;
            }
            else
            {
                throw new ArgumentException("Invalid Type value " + Type);
            }
        }
        public static double CalculatePiT(double Tamb)
        {
            double B = 1740, Tn = 30;
            return Math.Exp(B * (1 / (273.0 + Tn) - 1 / (273.0 + Tamb)));
        }

        public static double CalculatepiC(int Type, int ActiveContacts)
        {
            if (Type == TYPE_COAXIAL)
            {
                return 1;
            }
            else
            {
                // Non-coaxial connectors scale with the square root of the contact count, so 16
                // contacts give 4; a negative count gives NaN.
                return Math.Sqrt(ActiveContacts);
            }
        }
        public static double CalculatepiM(int ContactMaterial)
        {
            if (ContactMaterial == CONTACT_GOLD)
            {
                return 1;
            }
            else if (ContactMaterial == CONTACT_SILVER)
            {
                return 2;
            }
            else if (ContactMaterial == CONTACT_TIN)
            {
                return 3;
            }
            else if (ContactMaterial == CONTACT_OTHER)
            {
                return 8;
            }
            else
            {
                throw new ArgumentException("Invalid Contact Material value " + ContactMaterial);
            }
        }
        public static double CalculatepiI(double Current, double NominalCurrent)
        {
            // Current above half the nominal doubles the rate. A zero nominal current gives
            // infinity or NaN; NaN fails the test and returns 2.
            if (Current / NominalCurrent <= 0.5)
            {
                return 1;
            }
            else
            {
                return 2;
            }
        }
    }
}
