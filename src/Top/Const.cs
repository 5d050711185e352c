using System;
using System.IO;

namespace Top
{
	/// <summary>
	/// Общие константы программы
	/// </summary>
	static class Const
	{
		/// <summary>
		/// Папка исполняемого файла (с разделителем в конце)
		/// </summary>
		public static readonly string PATH_EXEC = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		/// <summary>
		/// Папка данных: config.ini, лог и загружаемые файлы
		/// </summary>
		public static readonly string PATH_DATA = PATH_EXEC;
		/// <summary>
		/// Папка ранее загруженных torrent-файлов
		/// </summary>
		public static readonly string PATH_OLD_TORRENT = PATH_DATA + "torrents" + Path.DirectorySeparatorChar;
		/// <summary>
		/// Версия программы
		/// </summary>
		public const string VERSION = "1.0";
		/// <summary>
		/// Версия кода
		/// </summary>
		public const int CODE_VERSION = 1;
		/// <summary>
		/// Параметр запуска без проверки обновления Updater
		/// </summary>
		public const string PARAM_NO_UPDATE = "-noupdate";
	}
}
