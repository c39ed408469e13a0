/*
 * Reads and lists files kept in a per-practice folder, TemplatePath\folderName, where TemplatePath
 * comes from the config record loaded from the local database at dbPath. The folder is created on
 * first use. When a requested file, or the whole listing, is missing, content is taken from
 * embedded resources under the resources prefix and written into the folder, so later calls read
 * it from disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Data;

namespace DallaLia
{
	public static class LocalStorage
	{
		/// <summary>
		/// Returns the file's text. If the file is absent and a resource name is given, the
		/// resource text is written to the file and returned; otherwise the miss is logged and null
		/// is returned.
		/// </summary>
		public static string ReadFile(string folderName, string dbPath, string fileName, string defaultResourceName)
		{
			string dir = GetPracticeSpecificStorageDirectory(folderName, dbPath);
			string path = dir + "\\" + fileName;

			if (!File.Exists(path))
			{
				if (!string.IsNullOrEmpty(defaultResourceName))
				{
					string str = ReadDefaultTemplate(defaultResourceName);
					if (str == null)
					{
						Log.Error(Log.NO_CON, "LocalStorage:ReadFile - File '{0}' not found, and no default resource found with this name", path);
						return null;
					}

					Log.Debug(Log.NO_CON, "LocalStorage:ReadFile - extracting default resource '{0}' to file '{1}'", defaultResourceName, path);
					using (StreamWriter wr = new StreamWriter(File.Open(path, System.IO.FileMode.Create)))
					{
						wr.Write(str);
					}

					return str;
				}

				Log.Error(Log.NO_CON, "LocalStorage:ReadFile - File '{0}' not found, and no default resource prefix provided", path);
				return null;
			}

			using (StreamReader rd = new StreamReader(File.Open(path, System.IO.FileMode.Open)))
			{
				return rd.ReadToEnd();
			}
		}

		public static string ReadDefaultTemplate(string defaultResourceName)
		{
			// Returns null when no resource has that name, so callers can tell a missing default
			// from an empty one.
			if (Assembly.GetExecutingAssembly().GetManifestResourceInfo("DallaLia.Resources." + defaultResourceName) == null)
				return null;

			using (StreamReader rd = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("DallaLia.Resources." + defaultResourceName)))
			{
				return rd.ReadToEnd();
			}
		}

		public static string GetPracticeSpecificStorageDirectory(string folderName, string dbPath)
		{
			var rec = LocalDatabase.LoadFhConfig(dbPath);

			var dir = rec.TemplatePath + "\\" + folderName;
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// extension is given without its dot, and resources are copied only when the folder has no
		/// matching file at all. Each resource name loses the prefix and its underscores become
		/// spaces: head "Forms." with resource …Forms.Intake_Form.txt gives the file "Intake
		/// Form.txt" and the listed name "Intake Form". Both branches list names without the
		/// extension, and no matching resource gives an empty list.
		/// </summary>
		public static IEnumerable<string> GetFileList(string folderName, string dbPath, string extension, string defaultResourceNameHead)
		{
			string dir = GetPracticeSpecificStorageDirectory(folderName, dbPath);
			var files = Directory.GetFiles(dir, "*." + extension, SearchOption.TopDirectoryOnly);
			if (files.Length == 0 && !string.IsNullOrEmpty(defaultResourceNameHead))
			{
				// Copy all files with the given resource name head
				// from the embedded resources
				defaultResourceNameHead = "DallaLia.Resources." + defaultResourceNameHead;
				files = Assembly.GetExecutingAssembly().GetManifestResourceNames()
					.Where(n => n.StartsWith(defaultResourceNameHead)).ToArray();
				for (int i = 0; i < files.Length; i++)
				{
					string safefname = files[i].Substring(defaultResourceNameHead.Length).Replace("_", " ");
					using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(files[i]))
					{
						using (FileStream outf = File.Open(dir + "\\" + safefname, FileMode.Create))
						{
							byte[] buf = new byte[1024];
							int n;
							while ((n = stm.Read(buf, 0, buf.Length)) > 0)
							{
								outf.Write(buf, 0, n);
							}
						}
					}
					files[i] = safefname.Replace("." + extension, "");
				}

				return files;
			}

			return files.Select(f => Path.GetFileNameWithoutExtension(f));
		}
	}
}
