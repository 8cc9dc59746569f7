/*
 * Converts between DALI levels and percentages on a logarithmic curve; zero maps to zero both
 * ways.
 */
using System;

namespace Ud700Dali
{
	class DaliCalc
	{
		public static double DaliToPercent(byte value)
		{
			double log = 0;

			if (value == 0)
			{
				return (0);
			}

			// Level 1 gives 10^-1 = 0.1% and level 254 gives 10^2 = 100%.
			log = (value - 1) / (253.0 / 3) - 1;

			return (Math.Pow(10, log));
		}

		public static byte PercentToDali(double value)
		{
			double log = 0;

			if (value < 0.1)
			{
				return (0);
			}

			log = (Math.Log10(value + 0.05) + 1) * 253.0 / 3.0 + 1;

			if (log < 0)
			{
				return (0);
			}
			else if (log > 254)
			{
				return (254);
			}

			return ((byte) log);
		}
	}
}
