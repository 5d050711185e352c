using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Top.Core;

namespace Top.Utilites
{
	/// <summary>
	/// Вспомогательные функции: файлы, сеть, процессы, форматирование
	/// </summary>
	static class Utils
	{
		/// <summary>
		/// Создание ярлыка в папке автозагрузки Windows (без оболочки Windows ничего не делает)
		/// </summary>
		public static void CreateStartupShortCut(string target, string workDir, string name)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return;
			try
			{
				string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
				Type shellType = Type.GetTypeFromProgID("WScript.Shell");
				if (shellType == null || startup.Length == 0)
					return;
				object shell = Activator.CreateInstance(shellType);
				object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(startup, name) });
				link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
				link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workDir });
				link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
			}
			catch (Exception ex)
			{
				Log.w("Ярлык автозагрузки не создан: " + ex.Message);
			}
		}

		/// <summary>
		/// Проверка прав записи: создание и удаление файла
		/// </summary>
		public static bool CheckWritePermissionsInDir(string path)
		{
			try
			{
				File.WriteAllText(path, "");
				File.Delete(path);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Хеш удалённого файла (исключение при ошибке)
		/// </summary>
		public static string ComputeHashToStr(Uri url, Settings.Proxy proxy, int timeout)
		{
			using (WebResponse response = Request(url.ToString(), proxy, timeout).GetResponse())
			using (Stream stream = response.GetResponseStream())
			{
				return ComputeHashToStr(stream);
			}
		}

		/// <summary>
		/// Хеш локального файла
		/// </summary>
		public static string ComputeHashToStr(string path)
		{
			using (Stream stream = File.OpenRead(path))
			{
				return ComputeHashToStr(stream);
			}
		}

		private static string ComputeHashToStr(Stream stream)
		{
			using (MD5 md5 = MD5.Create())
			{
				return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
			}
		}

		/// <summary>
		/// Скачивание файла в папку под именем из ссылки
		/// </summary>
		/// <returns>false при ошибке</returns>
		public static bool DownloadFile(string url, string folder, Settings.Proxy proxy, int timeout)
		{
			try
			{
				string path = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
				using (WebResponse response = Request(url, proxy, timeout).GetResponse())
				using (Stream stream = response.GetResponseStream())
				using (FileStream file = File.Create(path))
				{
					stream.CopyTo(file);
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.e("Ошибка скачивания " + url + ": " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Доступность сети: сервер по ссылке отвечает
		/// </summary>
		public static bool IsNetworkAvailable(string url, Settings.Proxy proxy)
		{
			try
			{
				WebRequest request = Request(url, proxy, 10000);
				request.Method = "HEAD";
				request.GetResponse().Close();
				return true;
			}
			catch (WebException ex)
			{
				return ex.Response != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Запрос с прокси (если он задан) и таймаутом
		/// </summary>
		private static WebRequest Request(string url, Settings.Proxy proxy, int timeout)
		{
			WebRequest request = WebRequest.Create(url);
			request.Timeout = timeout;
			if (proxy.ToString().Length > 0)
				request.Proxy = new WebProxy(proxy.server, proxy.port) { Credentials = new NetworkCredential(proxy.user, proxy.password) };
			return request;
		}

		/// <summary>
		/// Размер в читаемом виде
		/// </summary>
		public static string FormatSizeValue(long bytes)
		{
			string[] units = { "B", "KB", "MB", "GB", "TB" };
			double value = bytes;
			int unit = 0;
			while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			return String.Format("{0:0.00} {1}", value, units[unit]);
		}

		/// <summary>
		/// Скорость в читаемом виде
		/// </summary>
		public static string FormatSpeedValue(double bytesPerSecond)
		{
			return FormatSizeValue((long)bytesPerSecond) + "/s";
		}

		public static string FormatBool(bool value)
		{
			return value ? "Yes" : "No";
		}

		public static Process GetProcessCurrent()
		{
			return Process.GetCurrentProcess();
		}

		public static Process StartProcess(string path)
		{
			return StartProcess(path, "");
		}

		/// <summary>
		/// Запуск процесса
		/// </summary>
		/// <returns>Процесс или null, если он не запущен</returns>
		public static Process StartProcess(string path, string args)
		{
			try
			{
				return Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
			}
			catch (Exception ex)
			{
				Log.e("Ошибка запуска " + path + ": " + ex.Message);
				return null;
			}
		}
	}
}
