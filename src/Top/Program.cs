using System;
using System.Linq;
using System.Windows.Forms;

namespace Top
{
	/// <summary>
	/// Точка входа приложения
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Параметры командной строки
		/// </summary>
		internal static string[] args = new string[0];

		/// <summary>
		/// Главная точка входа для приложения
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Program.args = args;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Main(new Core.Core()));
		}

		/// <summary>
		/// Проверка наличия параметра в командной строке
		/// </summary>
		/// <param name="param">Параметр</param>
		/// <returns>true, если параметр передан</returns>
		public static bool checkParam(string param)
		{
			return args.Contains(param);
		}
	}
}
