// Stands in for Lytec's libraries (namespace CrossProduct.Core) that FhCoreLytec calls: CheeseGrater finds the
// Lytec installation and reads its server credentials file; DataEncryption; SimpleStringBinaryConverter.
// DataEncryption is an encryption stand-in and decrypts nothing: DecryptBinary throws NotSupportedException,
// so a Lytec user's login ends in an error and never passes. A credentials file whose password is hidden
// is not decoded either: ReconstituteContent only reads the .udl format.
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace CrossProduct.Core
{
	public static class CheeseGrater
	{
		static string CredentialFile;

		/// <summary>Version of the installed Lytec ("&lt;major&gt;.0"), set by Setup.</summary>
		public static string LytecVersion { get; private set; }

		/// <summary>Lytec's program folder, set by Setup.</summary>
		public static string LytecDirectory { get; private set; }

		/// <summary>
		/// Finds the newest Lytec: a key HKLM\Software\Lytec\&lt;major&gt; (32-bit view) whose value InstallDir is
		/// the program folder, with its server credentials in
		/// &lt;CommonApplicationData&gt;\Lytec\&lt;major&gt;\Data Links\ServerCredential.udl. False when there is none.
		/// </summary>
		public static bool Setup()
		{
			using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			using (RegistryKey lytec = hklm.OpenSubKey(@"Software\Lytec"))
			{
				if (lytec == null)
					return false;
				foreach (string major in lytec.GetSubKeyNames().Where(k => k.All(char.IsDigit)).OrderByDescending(k => int.Parse(k)))
				{
					using (RegistryKey install = lytec.OpenSubKey(major))
					{
						string directory = install.GetValue("InstallDir") as string;
						string credentialFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lytec", major, "Data Links", "ServerCredential.udl");
						if (directory == null || !File.Exists(credentialFile))
							continue;
						LytecDirectory = directory;
						LytecVersion = major + ".0";
						CredentialFile = credentialFile;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>The SQL Server connection string of the installation's credentials file (Setup first).</summary>
		public static string UnfriedCheese
		{
			get { return ReconstituteContent(File.ReadAllText(CredentialFile)); }
		}

		/// <summary>
		/// The SQL Server connection string in the text of a .udl file: an [oledb] header, comment lines
		/// starting with ';' and one OLE DB init string, whose OLE DB-only keywords (Provider and the like)
		/// SqlConnection does not take and are left out.
		/// </summary>
		public static string ReconstituteContent(string udlText)
		{
			string initString = udlText.Split('\r', '\n').Select(l => l.Trim()).First(l => l != "" && !l.StartsWith("[") && !l.StartsWith(";"));
			DbConnectionStringBuilder oleDb = new DbConnectionStringBuilder();
			oleDb.ConnectionString = initString;
			SqlConnectionStringBuilder sql = new SqlConnectionStringBuilder();
			foreach (string key in oleDb.Keys)
			{
				try
				{
					sql[key] = oleDb[key];
				}
				catch (ArgumentException)
				{
				}
			}
			return sql.ConnectionString;
		}
	}

	public static class DataEncryption
	{
		/// <summary>Stand-in: decrypts nothing, always throws.</summary>
		public static byte[] DecryptBinary(byte[] data)
		{
			throw new NotSupportedException("DataEncryption.DecryptBinary: the stand-in of Lytec's library decrypts nothing");
		}
	}

	public static class SimpleStringBinaryConverter
	{
		/// <summary>The UTF-16 text in the bytes.</summary>
		public static string GetString(byte[] data)
		{
			return Encoding.Unicode.GetString(data);
		}
	}
}
