/*
 * Maps between world and device coordinates with one linear formula per axis, device x = c1*x - c2
 * and device y = c3*y - c4, and its inverse. Until SetCoeff is called all four coefficients are 0,
 * and the inverse divides by c1 and c3. Example: c1 = 2 and c2 = 10 map world 5 to device 0 and
 * back.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace IconCtrl
{
    public class ViewCoeff
    {
        double m_c1;
        double m_c2;
        double m_c3;
        double m_c4;

        public ViewCoeff()
        {
        }

        public void SetCoeff(double a1, double a2, double a3, double a4)
        {
            m_c1 = a1;
            m_c2 = a2;
            m_c3 = a3;
            m_c4 = a4;
        }

        public void WcToDvc(double x, double y, out double xx, out double yy)
        {
            xx = m_c1 * x - m_c2;
            yy = m_c3 * y - m_c4;
        }

        /// <summary>
        /// Delta conversions use only the x coefficients and take the distance between the images
        /// of 0 and dx, so the offset cancels and the sign is dropped: dx = -3 with c1 = 2 gives 6.
        /// </summary>
        public void WcToDvcDelta(double dx, out double dxx)
        {
            double x1 = ToDvcX(0);
            double x2 = ToDvcX(dx);
            dxx = (x2 > x1) ? (x2 - x1) : (x1 - x2);
        }

        public void DvcToWcDelta(double idx, out double dx)
        {
            double x1 = ToWcX(0);
            double x2 = ToWcX(idx);
            dx =  Math.Abs(x1 - x2);
        }

        public void DvcToWc(double xx, double yy, out double x, out double y)
        {
            x = ToWcX(xx);
            y = ToWcY(yy);
        }

        private double ToDvcX(double x)
        {
            return m_c1 * x - m_c2;
        }

        private double ToDvcY(double y)
        {
            return m_c3 * y - m_c4;
        }

        private double ToWcX(double x)
        {
            return (x + m_c2) / m_c1;
        }

        private double ToWcY(double y)
        {
            return (y + m_c4) / m_c3;
        }
    }
}
