/*
 * Reads and writes integer settings as key=value lines in a text file. If Load fails to read the
 * file, it marks it unread so that Save later leaves it untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

static partial class Cfg
{
	public static Dictionary<string, int> Load()
	{
		var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		try
		{
			string fp = CfgPath();
			if (!File.Exists(fp)) return dict;
			foreach (string line in File.ReadAllLines(fp))
			{
				int j = line.IndexOf('=');
				// Lines without '=' or starting with it are skipped. A repeated key keeps its last
				// value, and keys match ignoring case.
				if (j <= 0) continue;
				int v;
				if (int.TryParse(line.Substring(j + 1).Trim(), out v))
					dict[line.Substring(0, j).Trim()] = v;
			}
		}
		catch { unread = true; }
		return dict;
	}

	public static void Save(Dictionary<string, int> dict)
	{
		// A file that could not be read is not written over with what was loaded without it.
		if (unread) return;
		try { File.WriteAllLines(CfgPath(), dict.Select(kv => kv.Key + "=" + kv.Value).ToArray()); }
		catch { }
	}

	static string CfgPath() { return FilePath; }
}
