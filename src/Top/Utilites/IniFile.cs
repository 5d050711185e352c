/*
 * Keeps settings in a plain INI text file that is read again on every call, so nothing is cached
 * between reads and writes. Section and key names match without regard to case, and lines starting
 * with ';' are never taken as keys. A write rewrites the whole file. It either replaces the key's
 * line in place or adds the key after the section's last non-blank line, and it creates the
 * section at the end of the file when it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Top.Utilites
{
	/// <summary>
	/// Чтение и запись INI-файла
	/// </summary>
	public class IniFile
	{
		/// <summary>
		/// Путь к файлу
		/// </summary>
		private readonly string path;

		public IniFile(string path)
		{
			this.path = path;
		}

		/// <summary>
		/// Запись значения: остальные секции и ключи файла сохраняются
		/// </summary>
		public void WriteValue(string section, string key, string value)
		{
			List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
			string line = key + "=" + value;
			int insert = -1;
			string current = null;
			for (int i = 0; i < lines.Count; i++)
			{
				string name = sectionName(lines[i]);
				if (name != null)
				{
					current = name;
					continue;
				}
				// Lines before the first header have a null section name, so keys there are never
				// matched.
				if (!isSection(current, section))
					continue;
				if (keyName(lines[i]) != null && keyName(lines[i]).Equals(key, StringComparison.OrdinalIgnoreCase))
				{
					lines[i] = line;
					File.WriteAllLines(path, lines);
					return;
				}
				if (lines[i].Trim().Length > 0)
					insert = i + 1;
			}
			// insert stays -1 when the section is absent or holds only blank lines; FindIndex then
			// picks the first matching header.
			if (insert < 0)
			{
				int start = lines.FindIndex(l => isSection(sectionName(l), section));
				if (start < 0)
				{
					lines.Add("[" + section + "]");
					insert = lines.Count;
				}
				else
					insert = start + 1;
			}
			lines.Insert(insert, line);
			File.WriteAllLines(path, lines);
		}

		public void WriteValue(string section, string key, int value)
		{
			WriteValue(section, key, value.ToString());
		}

		/// <summary>
		/// Чтение значения, "" если ключ отсутствует
		/// </summary>
		public string ReadValue(string section, string key)
		{
			return ReadValue(section, key, "");
		}

		/// <summary>
		/// Чтение значения, defaultValue если файл или ключ отсутствует
		/// </summary>
		public string ReadValue(string section, string key, string defaultValue)
		{
			if (!File.Exists(path))
				return defaultValue;
			string current = null;
			foreach (string line in File.ReadAllLines(path))
			{
				string name = sectionName(line);
				// The value is everything after the first '=', trimmed. The first matching key in
				// any matching section wins.
				if (name != null)
					current = name;
				else if (isSection(current, section) && key.Equals(keyName(line), StringComparison.OrdinalIgnoreCase))
					return line.Substring(line.IndexOf('=') + 1).Trim();
			}
			return defaultValue;
		}

		/// <summary>
		/// Чтение целого значения, defaultValue если ключ отсутствует или не число
		/// </summary>
		public int readValueInt(string section, string key, int defaultValue)
		{
			int value;
			// ReadValue gives "" for a missing key. That fails TryParse, as does an empty or
			// non-numeric value, so each of these yields defaultValue.
			return int.TryParse(ReadValue(section, key), out value) ? value : defaultValue;
		}

		private static bool isSection(string name, string section)
		{
			return name != null && name.Equals(section, StringComparison.OrdinalIgnoreCase);
		}

		private static string sectionName(string line)
		{
			string s = line.Trim();
			return s.StartsWith("[") && s.EndsWith("]") ? s.Substring(1, s.Length - 2).Trim() : null;
		}

		private static string keyName(string line)
		{
			int pos = line.IndexOf('=');
			// pos > 0 rejects lines that start with '=', so an empty key never matches.
			return pos > 0 && !line.TrimStart().StartsWith(";") ? line.Substring(0, pos).Trim() : null;
		}
	}
}
