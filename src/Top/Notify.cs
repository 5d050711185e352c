using System.Windows.Forms;
using Top.Core;

namespace Top
{
	/// <summary>
	/// Уведомления в трее с записью в лог
	/// </summary>
	static class Notify
	{
		/// <summary>
		/// Значок в трее
		/// </summary>
		private static NotifyIcon icon;

		/// <summary>
		/// Привязка к значку в трее
		/// </summary>
		/// <param name="notify">Значок в трее</param>
		public static void init(NotifyIcon notify)
		{
			icon = notify;
		}

		/// <summary>
		/// Предупреждение
		/// </summary>
		/// <param name="text">Текст предупреждения</param>
		/// <param name="show">Показать всплывающее сообщение</param>
		public static void w(string text, bool show)
		{
			Log.w(text);
			if (show)
				balloon(text, ToolTipIcon.Warning);
		}

		/// <summary>
		/// Ошибка
		/// </summary>
		/// <param name="text">Текст для пользователя</param>
		/// <param name="logText">Текст для лога (если пуст, пишется текст для пользователя)</param>
		/// <param name="show">Показать всплывающее сообщение</param>
		public static void e(string text, string logText, bool show)
		{
			Log.e(logText.Length > 0 ? logText : text);
			if (show)
				balloon(text, ToolTipIcon.Error);
		}

		/// <summary>
		/// Всплывающее сообщение на значке в трее
		/// </summary>
		private static void balloon(string text, ToolTipIcon tipIcon)
		{
			if (icon != null && text.Length > 0)
				icon.ShowBalloonTip(10000, Application.ProductName, text, tipIcon);
		}
	}
}
