/*
 * Hosts the window that lists torrents, trackers and peers and passes its events to the shared
 * core. On load it gives the core this form and the tray icon, initialises the core and starts a
 * timer; each tick asks the core to load torrents again. Closing stops the timer before the core
 * is disposed.
 */
using System;
using System.Windows.Forms;

namespace Top
{
	/// <summary>
	/// Основное окно: списки торрентов, трекеров и пиров
	/// </summary>
	partial class Main : Form
	{
		/// <summary>
		/// Ядро программы
		/// </summary>
		private readonly Core.Core core;

		public Main(Core.Core core)
		{
			this.core = core;
			InitializeComponent();
		}

		/// <summary>
		/// Очистка списков торрентов, трекеров и пиров
		/// </summary>
		public void clearLists()
		{
			torList.Items.Clear();
			trackerList.Items.Clear();
			listViewPeers.Items.Clear();
		}

		private void Main_Load(object sender, EventArgs e)
		{
			core.RegisterForm(this);
			core.RegisterNotify(notifyIcon);
			core.Init();
			updateTimer.Interval = core.settings.intervalUpdate;
			updateTimer.Start();
		}

		private void Main_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Stopping the timer first means no tick can call into the core after it has been
			// disposed.
			updateTimer.Stop();
			core.exit = true;
			core.Dispose();
			notifyIcon.Visible = false;
		}

		private void torList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (core.GetSelectedTorrent() == null)
				return;
			labelStatusUpdate.Text = core.GetStatusUpdate();
			labelRevision.Text = core.GetRevisionUpdate();
		}

		private void buttonInstall_Click(object sender, EventArgs e)
		{
			core.install(core.GetSelectedTorrent(), true);
		}

		private void updateTimer_Tick(object sender, EventArgs e)
		{
			core.StartLoadTorrentAsync();
		}

		private void exitMenuItem_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
