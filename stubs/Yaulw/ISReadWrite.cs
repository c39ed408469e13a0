// Stands in for Yaulw's ISReadWrite (namespace Yaulw.File): one text file of that name in the user's
// isolated storage of this assembly.
using System.IO;
using System.IO.IsolatedStorage;

namespace Yaulw.File
{
	public class ISReadWrite
	{
		readonly string FileName;

		public ISReadWrite(string name)
		{
			FileName = name;
		}

		/// <summary>The text last written, or "" when nothing was.</summary>
		public string ReadFromIS()
		{
			using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly())
			{
				if (!store.FileExists(FileName))
					return "";
				using (StreamReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
					return reader.ReadToEnd();
			}
		}

		public void WriteToIS(string text)
		{
			using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly())
			using (StreamWriter writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create, FileAccess.Write)))
				writer.Write(text);
		}
	}
}
