using System;
using System.Linq;

namespace DallaLia
{
	internal static class MedisoftUtil
	{
		/// <summary>
		/// Phone text as a web form sends it, reduced to its digits; null gives "".
		/// </summary>
		internal static string FixPhone(string phone)
		{
			return new string((phone ?? "").Where(char.IsDigit).ToArray());
		}

		/// <summary>
		/// A new chart number in Medisoft's form: three letters of the last name, two of the first
		/// name, then the first free three-digit number ("SMIJO000"). Runs on the caller's statement
		/// (and transaction).
		/// </summary>
		internal static string GeneratePatientChartNumber(DbStmt s, string lastName, string firstName)
		{
			string prefix = (Letters(lastName) + "XXX").Substring(0, 3) + (Letters(firstName) + "XX").Substring(0, 2);
			for (int n = 0; n < 1000; n++)
			{
				string chart = prefix + n.ToString("000");
				s.AddPar("chartNo", chart);
				if (!s.Open("select [Chart Number] from MWPAT where [Chart Number] = :chartNo"))
					return chart;
			}
			throw new Exception("MedisoftUtil:GeneratePatientChartNumber - no free chart number for '" + prefix + "'");
		}

		static string Letters(string name)
		{
			return new string((name ?? "").Where(char.IsLetter).ToArray()).ToUpper();
		}
	}
}
