/*
 * Estimates a failure rate for a printed circuit board as a connection term plus a board term,
 * both scaled by a thermal-cycling factor built from the mission profile. ComputeFIT checks the
 * profile and takes a ti-weighted mean of Tamb, which it turns into a temperature factor. It sums
 * per-phase cycling contributions into PIN and combines everything with layer and track-width
 * factors from the Calculate helpers.
 */
using System;


namespace SafeFitLib.IEC_62380
{
    public class IEC_62380_PrintedCircuitBoards
    {
        public static double ComputeFIT(Int32 Holes, double Area, Int32 SolderConnections, Int32 CrimpConnections, Int32 WrappedConnections, Int32 PressfitConnections, double TrackWidth, Int32 Layers, double[] Tamb, double[] ti, double[] Dti, double[] ni, bool[] dormant)
        {
            if ( ! Helper.MissionProfileCheck(Tamb, Dti, ti, ni))
            {
                return double.NaN;
            }

            // The four counts are added and halved as integers before widening to double, so an
            // odd total drops the half: 5 connections give 2.
            double Connections = (SolderConnections + CrimpConnections + WrappedConnections + PressfitConnections) / 2;
            // Weighted connection count; for example, 10 solder and 10 press-fit joints give 5 +
            // 0.06 = 5.06.
            double Nt1 = SolderConnections * 0.5 + CrimpConnections * 0.3 + WrappedConnections * 0.01 + PressfitConnections * 0.006;

            double PiC = CalculatePiC(Layers);
            double PiL = CalculatePiL(TrackWidth);

            double Ti = 0;
            double Tsum = 0;
            for (Int32 i=0; i<Tamb.Length; i++) {
                Tsum += ti[i];
                Ti += Tamb[i] * ti[i];
            }
            // Ti becomes the ti-weighted mean ambient temperature and is then overwritten with its
            // temperature factor, which is 1 at a mean of 30.
            Ti /= Tsum;
            Ti = CalculatePiT(Ti);
            double tSumPiN = 0.0;
            for (Int32 i=0; i < Dti.Length; i++) {
                double ctPiN = CalculatePiN(ni[i]);
                tSumPiN += ctPiN * Math.Pow(Dti[i], 0.68);
            }

            double PIN = 1 + 0.003 * tSumPiN;

            double FIT_C = PIN * Nt1;

            double FIT_PCB = 0.005 * Ti * PiC * ((Holes * Math.Sqrt(1 + Holes / Area) + Connections * (1 + 0.1 * Math.Sqrt(Area)) / 3 * PiL)) * PIN;

            return FIT_C + FIT_PCB;

        }

        public IEC_62380_PrintedCircuitBoards()
        {
        }

        /// <summary>
        /// Narrower tracks give larger factors, stepping from 1 (0.56 and wider) to 6 (below 0.1);
        /// a width exactly on a boundary takes the wider band, so 0.35 gives 2.
        /// </summary>
        public static double CalculatePiL(double TrackWidth)
        {
            double result = 0;
             if (TrackWidth >= 0.56)
            {
                result = 1;
            }
            else if ((0.35 <= TrackWidth) && (TrackWidth < 0.56))
            {
                result = 2;
            }
            else if ((0.23 <= TrackWidth) && (TrackWidth < 0.35))
            {
                result = 3;
            }
            else if ((0.15 <= TrackWidth) && (TrackWidth < 0.23))
            {
                result = 4;
            }
            else if ((0.1 <= TrackWidth) && (TrackWidth < 0.15))
            {
                result = 5;
            }
            else
            {
                result = 6;
            }

            return result;
        }

        /// <summary>
        /// Up to 2 layers give 1; beyond that the factor is 0.7 * sqrt(Layers), so 4 layers give
        /// 1.4.
        /// </summary>
        public static double CalculatePiC(Int32 Layers)
        {
            double result = 0;

            if (Layers <= 2)
            {
                result = 1.0;
            }
            else
            {
                result = (0.7 * Math.Sqrt(Layers));
            }

            return result;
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

        public static double CalculatePiT(double temp)
        {
            return Math.Exp(1740 * ((1.0 / (273 + 30)) - (1.0/ (temp + 273))));
        }

    }
}
