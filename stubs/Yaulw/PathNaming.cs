// Stands in for Yaulw's PathNaming (namespace Yaulw.Tools).
using System.IO;

namespace Yaulw.Tools
{
	public static class PathNaming
	{
		/// <summary>The path with one directory separator at its end.</summary>
		public static string PathEndsWithSlash(string path)
		{
			if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				return path;
			return path + Path.DirectorySeparatorChar;
		}
	}
}
