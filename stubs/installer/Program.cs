/*
 * Заглушка (stand-in) для installer.exe: настоящий установщик - отдельная программа, которой нет
 * в репозитории. Аргументы: "<путь к torrent-файлу>" <хеш>. Берёт из config.ini (папка программы)
 * секцию с именем torrent-файла и её OutputPath, копирует туда скачанные файлы торрента с их
 * относительными путями и пишет <OutputPath><имя торрента>.txt, первая строка которого - хеш.
 */
using System;
using System.IO;
using MonoTorrent.Common;

namespace Installer
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1 || !File.Exists(args[0]))
			{
				Console.Error.WriteLine("Использование: installer.exe \"<путь к torrent-файлу>\" <хеш>");
				return 1;
			}
			string dataPath = AppDomain.CurrentDomain.BaseDirectory;
			string section = Path.GetFileName(args[0]);
			string outputPath = ReadValue(Path.Combine(dataPath, "config.ini"), section, "OutputPath");
			if (outputPath.Length == 0)
			{
				Console.Error.WriteLine("В config.ini нет OutputPath в секции [" + section + "]");
				return 2;
			}
			try
			{
				Torrent torrent = Torrent.Load(args[0]);
				foreach (TorrentFile file in torrent.Files)
				{
					string target = outputPath + file.Path;
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					File.Copy(Path.Combine(dataPath, file.Path), target, true);
				}
				File.WriteAllText(outputPath + torrent.Name + ".txt", (args.Length > 1 ? args[1] : "") + Environment.NewLine);
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Ошибка установки: " + ex.Message);
				return 3;
			}
		}

		/// <summary>
		/// Значение ключа из секции INI-файла, "" если его нет
		/// </summary>
		static string ReadValue(string path, string section, string key)
		{
			string current = null;
			foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
			{
				string s = line.Trim();
				if (s.StartsWith("[") && s.EndsWith("]"))
					current = s.Substring(1, s.Length - 2).Trim();
				else if (section.Equals(current, StringComparison.OrdinalIgnoreCase) && s.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
					return s.Substring(key.Length + 1).Trim();
			}
			return "";
		}
	}
}
