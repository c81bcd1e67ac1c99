using System;

// Stand-in for the Quadruple library's Quad type, which no package registry serves. It is a
// double-double number: the unevaluated sum hi + lo of two doubles, about 106 bits of mantissa,
// with only the members Fractal calls.
namespace Quadruple
{
    public struct Quad
    {
        private readonly double hi, lo;

        private Quad(double hi, double lo)
        {
            this.hi = hi;
            this.lo = lo;
        }

        public static implicit operator Quad(int value)
        {
            return new Quad(value, 0);
        }

        public static explicit operator Quad(double value)
        {
            return new Quad(value, 0);
        }

        // s + e is exactly a + b.
        private static Quad TwoSum(double a, double b)
        {
            double s = a + b;
            double v = s - a;
            return new Quad(s, (a - (s - v)) + (b - v));
        }

        // The same, when |a| >= |b|.
        private static Quad QuickTwoSum(double a, double b)
        {
            double s = a + b;
            return new Quad(s, b - (s - a));
        }

        public static Quad operator +(Quad a, Quad b)
        {
            Quad s = TwoSum(a.hi, b.hi);
            Quad t = TwoSum(a.lo, b.lo);
            s = QuickTwoSum(s.hi, s.lo + t.hi);
            return QuickTwoSum(s.hi, s.lo + t.lo);
        }

        public static Quad operator -(Quad a, Quad b)
        {
            return a + new Quad(-b.hi, -b.lo);
        }

        public static Quad operator *(Quad a, Quad b)
        {
            double p = a.hi * b.hi;
            // The rounding error of a.hi * b.hi, exact through the fused multiply-add.
            double e = Math.FusedMultiplyAdd(a.hi, b.hi, -p) + (a.hi * b.lo + a.lo * b.hi);
            return QuickTwoSum(p, e);
        }

        // Long division: each quotient digit comes from the remainder left by the ones before.
        public static Quad operator /(Quad a, Quad b)
        {
            double q1 = a.hi / b.hi;
            Quad r = a - b * new Quad(q1, 0);
            double q2 = r.hi / b.hi;
            r = r - b * new Quad(q2, 0);
            return QuickTwoSum(q1, q2) + new Quad(r.hi / b.hi, 0);
        }

        public static bool operator <(Quad a, Quad b)
        {
            return a.hi < b.hi || (a.hi == b.hi && a.lo < b.lo);
        }

        public static bool operator >(Quad a, Quad b)
        {
            return b < a;
        }
    }
}
