// Stands in for Yaulw's AssemblyW (namespace Yaulw.Assembly): name, version and folder of the program.
using System;

namespace Yaulw.Assembly
{
	public static class AssemblyW
	{
		public enum AssemblyST
		{
			EntryAssemblyInfo	// the program's own assembly
		}

		static System.Reflection.Assembly GetAssembly(AssemblyST which)
		{
			return System.Reflection.Assembly.GetEntryAssembly();
		}

		public static string GetAssemblyName(AssemblyST which)
		{
			return GetAssembly(which).GetName().Name;
		}

		public static Version GetAssemblyVersion(AssemblyST which)
		{
			return GetAssembly(which).GetName().Version;
		}

		public static class SpecializedAssemblyInfo
		{
			/// <summary>The folder the assembly was loaded from.</summary>
			public static string GetAssemblyPath(AssemblyST which)
			{
				return System.IO.Path.GetDirectoryName(GetAssembly(which).Location);
			}
		}
	}
}
