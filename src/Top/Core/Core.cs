/*
 * Coordinates the update torrents of a WinForms tray application. It checks connectivity and the
 * updater binary, downloads one torrent file per configured name, and builds a ClientEngine and a
 * TorrentManager for each one. It then feeds their state into the main form's torrent, tracker and
 * peer lists. Loading runs on loadWorker, and most UI changes made from worker or engine threads
 * go through mainForm.Invoke, so RegisterForm has to run before Init. Engine StatsUpdate events
 * drive UpdateStatsInfo, which refreshes the rows and the overall status. When a manager is
 * complete and seeding, install hands it to installWorker, which compares hashes, runs
 * installer.exe and then moves on through the remaining managers.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using MonoTorrent.Client;
using MonoTorrent.Common;
using MonoTorrent.Client.Tracker;
using MonoTorrent.GUI.View.Control;
using Top.Utilites;
using System.Security.Cryptography;

namespace Top.Core
{
	/// <summary>
	/// Основной класс обработки событий, потоков и общего взаимодействия
	/// </summary>
	class Core
	{
		#region Необходимые классы
		/// <summary>
		/// Связывание с формой
		/// </summary>
		private Main mainForm;
		#endregion Необходимые классы

		#region Настройки
		/// <summary>
		/// Класс настроек
		/// </summary>
		private Settings settings_;
		/// <summary>
		/// Класс загрузки
		/// </summary>
		private ClientEngine[] client_;
		/// <summary>
		/// Класс управления загрузкой
		/// </summary>
		private TorrentManager[] torMan_;
		/// <summary>
		/// Файл торрента для загрузки
		/// </summary>
		private Torrent[] torrent_;
		/// <summary>
		/// Класс настроек
		/// </summary>
		public Settings settings { get { return settings_; } }
		/// <summary>
		/// Класс загрузки
		/// </summary>
		public ClientEngine[] client { get { return client_; } }
		/// <summary>
		/// Класс управления загрузкой
		/// </summary>
		public TorrentManager[] torrentManager { get { return torMan_; } }
		/// <summary>
		/// Файл торрента для загрузки
		/// </summary>
		public Torrent[] torrent { get { return torrent_; } }
		#endregion Настройки

		#region Переменные
		/// <summary>
		/// Статус обновлять автоматически
		/// </summary>
		private bool autoUpdateStatus = true;
		/// <summary>
		/// Последняя ошибка, для вывода
		/// </summary>
		private string lastErrorMessage = "";
		/// <summary>
		/// Текущие запросы
		/// </summary>
		private List<BlockEventArgs> currentRequests = new List<BlockEventArgs>();
		#endregion Переменные

		#region Делегаты
		/// <summary>
		/// Обработчик обновления списка торрентов
		/// </summary>
		/// <param name="torrentMan">Соответствующий торрент-менеджер</param>
		public delegate void AddDelegate(TorrentManager torrentMan);
		/// <summary>
		/// Обработчик обновления списка пиров
		/// </summary>
		/// <param name="peerId">Объект с данными соединения пира</param>
		private delegate void PeerHandler(PeerId peerId);

		/// <summary>
		/// Обработчик обновления состояния
		/// </summary>
		private delegate void Handler();
		/// <summary>
		/// Обработчик уведомления, что торрент-менеджер "изменил состояние"
		/// </summary>
		/// <param name="torrent">Соответствующий торрент менеджер</param>
		private delegate void UpdateHandler(TorrentManager torrent);
		/// <summary>
		/// Обработчик смены статуса
		/// </summary>
		/// <param name="text">Текущий статус</param>
		private delegate void SetStatusDelegate(string text);
		/// <summary>
		/// Обработчик получения данных загрузки
		/// </summary>
		private delegate void UpdateStatsHandler();
		#endregion	

		#region Прочие классы
		/// <summary>
		/// Словарь объектов с ключём в виде соответствующего пункта на форме
		/// </summary>
		IDictionary<ListViewItem, PeerId> itemToPeers;
		/// <summary>
		/// Словарь объектов с ключём в виде соответствующего пункта на форме
		/// </summary>
		IDictionary<ListViewItem, TorrentManager> itemToTorrent;
		/// <summary>
		/// Загружчик торрентов
		/// </summary>
		BackgroundWorker loadWorker;
		/// <summary>
		/// Установщик обновлений
		/// </summary>
		BackgroundWorker installWorker;

		#endregion Прочие классы

		#region Конструктор
		/// <summary>
		/// Конструктор класса создающий все необходимые классы для обработки файлов и их дальнейшей загрузке
		/// </summary>
		public Core()
		{
			// Logging is set up first so that every later step of the constructor and of loading
			// can write to the log file.
			Log.Init(Const.PATH_DATA + Application.ProductName + ".xml");

			settings_ = new Settings();


			// LoadTorrent saves downloaded torrent files into this folder and compares against
			// them, so it must exist before the first load.
			if (!Directory.Exists(Const.PATH_OLD_TORRENT))
			{
				Directory.CreateDirectory(Const.PATH_OLD_TORRENT);
			}

			itemToPeers = new Dictionary<ListViewItem, PeerId>();
			itemToTorrent = new Dictionary<ListViewItem, TorrentManager>();
			// DoWork runs LoadTorrent on a pool thread. That is why LoadTorrent reaches the form
			// only through mainForm.Invoke.
			loadWorker = new BackgroundWorker();
			loadWorker.DoWork += new DoWorkEventHandler(LoadTorrent);
			// Cancellation support is enabled because install calls CancelAsync on this worker
			// when it is already busy.
			installWorker = new BackgroundWorker
			{
				// Указываем, что поток поддерживает отмену операции
				WorkerSupportsCancellation = true
			};
			installWorker.DoWork += InstallAsync;
			installWorker.RunWorkerCompleted += InstallCancel;

			Log.i("Ядро инициализировано: v" + Const.VERSION + "(" + Const.CODE_VERSION + ")");
		}

		/// <summary>
		/// Инициализация основного окна
		/// </summary>
		public void Init()
		{
			//added to startup shortcut
			Utils.CreateStartupShortCut(Application.ExecutablePath, Path.GetDirectoryName(Application.ExecutablePath), "Top.lnk");

			// The exit flag is public, so a caller can set it before Init to skip loading while
			// still creating the startup shortcut.
			if (!exit)
			{
				StartLoadTorrentAsync();
			}
		}
		#endregion Конструктор				

		#region Обработчик закрытия
		/// <summary>
		/// Переменная, обозначающая выход из программы
		/// </summary>
		public bool exit = false;
		/// <summary>
		/// Требуется ли обновление
		/// </summary>
		public bool needUpdate = false;
		#endregion Обработчик закрытия

		#region Привязка к форме
		/// <summary>
		/// Привязка к форме
		/// </summary>
		/// <param name="mainForm">Класс формы</param>
		public void RegisterForm(Main mainForm)
		{
			// Every handler that touches the UI goes through this reference, so it must be set
			// before Init starts LoadTorrent.
			this.mainForm = mainForm;
		}

		/// <summary>
		/// Регистрация выпадающего меню
		/// </summary>
		/// <param name="notify">Выпадающее меню</param>
		public void RegisterNotify(NotifyIcon notify)
		{
			Notify.init(notify);
		}
		#endregion			

		#region Загрузка и(&) обновление
		/// <summary>
		/// Выгрузка торрентов
		/// </summary>
		public void UnloadTorrent()
		{
			// Clears the form lists on the UI thread before the engines are torn down, so no row
			// keeps pointing at a disposed manager.
			mainForm.Invoke(new Action(mainForm.clearLists));

			// A single try covers both loops, so the first exception stops the remaining
			// unsubscriptions and disposals. It is logged only as a warning.
			try
			{
				foreach (TorrentManager manager in torMan_)
				{
					manager.TorrentStateChanged -= new EventHandler<TorrentStateChangedEventArgs>(OnTorrentStateChange);
				}

				foreach (ClientEngine engine in client_)
				{
					// Removing the StatsUpdate handler first stops this engine from invoking
					// UpdateStatsInfo while it is stopping and being disposed.
					engine.StatsUpdate -= new EventHandler<StatsUpdateEventArgs>(StatsUpdate);
					engine.StopAll();
					engine.Dispose();
				}
			}
			catch (Exception ex)
			{
				Log.w("Ошибка при завершении ядра: " + ex.Message);
			}
		}

		public void StartLoadTorrentAsync()
		{
			try
			{
				// RunWorkerAsync throws when the worker is still busy with an earlier load. The
				// catch turns a second overlapping call into a logged error instead of a crash.
				loadWorker.RunWorkerAsync();
			}
			catch (Exception ex)
			{
				Log.e("Ошибка выполнения асинхронного потока загрузки торрента: " + ex.Message);
			}
		}

		/// <summary>
		/// Функция загрузки стандартного torrent-файла
		/// </summary>
		private void LoadTorrent(object sender, DoWorkEventArgs args_)
		{
			// Runs on loadWorker's thread. The steps are: check the network, check write rights,
			// unload any earlier engines, refresh Updater.exe, mark which torrents changed, then
			// download, load and start every torrent.
			Log.i("LoadTorrent()");

			mainForm.Invoke(new SetStatusDelegate(SetStatus), "Проверка соединения...");

			// A failed connection check only raises a notification. Loading goes on, and the
			// primary and reserve URL fallbacks below deal with the network failures one by one.
			if (!CheckConnection())
			{
				Notify.w("", false);
			}

			mainForm.Invoke(new SetStatusDelegate(SetStatus), "Проверка прав доступа...");

			//Direct check access rights to Program Files
			if (!Utils.CheckWritePermissionsInDir(Environment.GetEnvironmentVariable("ProgramFiles") + @"\__tmp__.top"))
			{
				Notify.e("Недостаточно прав для установки обновлений! \nОбратитесь к администрату.", "Отсутствуют права для установки обновления в ProgramFiles", true);
			}

			mainForm.Invoke(new SetStatusDelegate(SetStatus), "Выгрузка обновлений...");
			
			// On the first run both arrays are null, so nothing is unloaded. On a reload the
			// previous engines are stopped and disposed before new ones take their place.
			if (torMan_ != null && client_ != null && (torMan_.Length > 0 || client_.Length > 0))
			{
				UnloadTorrent();
			}
			else
				Log.i("Выгрузка обновлений не требуется");

			string hashTorrent = "";
			string hashLocal = "";


			// This block is skipped when the program was started with Const.PARAM_NO_UPDATE.
			if (!Program.checkParam(Const.PARAM_NO_UPDATE))
			{
				mainForm.Invoke(new SetStatusDelegate(SetStatus), "Проверка обновления Updater...");

				// The remote Updater.exe is hashed from the primary tracker URL first, then from
				// the reserve URL. If both fail, hashTorrent stays empty.
				try
				{
					Log.i("Расчёт хеша удалённого файла...");
					hashTorrent = Utils.ComputeHashToStr(new Uri(settings.urlTorrentTracker + @"Top\Updater.exe"), settings.proxy, settings.timeoutWebRequest);
				}
				catch (Exception ex)
				{
					Log.e("Ошибка расчёта удалённого хеша Updater: " + ex.Message);
					try
					{
						Log.i("Расчёт хеша удалённого файла по резервной ссылке...");
						hashTorrent = Utils.ComputeHashToStr(new Uri(settings.urlReserveTracker + @"Top\Updater.exe"), settings.proxy, settings.timeoutWebRequest);
					}
					catch (Exception ex2)
					{
						Log.e("Ошибка расчёта хеша по резервной ссылке: " + ex2.Message);
					}
				}

				if (File.Exists(Const.PATH_EXEC + "Updater.exe"))
				{
					Log.i("Расчёт обновляемого файла");
					hashLocal = Utils.ComputeHashToStr(Const.PATH_EXEC + "Updater.exe");
				}

				// The Length check means a failed remote hash never triggers a download. Otherwise
				// any difference from the local file, including a missing local file, replaces
				// Updater.exe and restarts the application.
				if (!hashTorrent.Equals(hashLocal) && hashTorrent.Length > 0)
				{
					try
					{
						Log.i("Удаление старого файла Updater");
						if (File.Exists(Const.PATH_EXEC + "Updater.exe"))
						{
							File.Delete(Const.PATH_EXEC + "Updater.exe");
						}
					}
					catch (Exception ex)
					{
						Log.e("Ошибка удаления файла Updater:" + ex.Message);
					}

					try
					{
						Log.i("Файл скачивается...");
						mainForm.Invoke(new SetStatusDelegate(SetStatus), "Обновление...");
						Utils.DownloadFile(settings.urlTorrentTracker + "Top/Updater.exe", Const.PATH_EXEC, settings.proxy, settings.timeoutWebRequest);
						Log.i("Файл скачен");
					}
					catch (Exception downloadEx)
					{
						Log.e("Ошибка скачивания файла Updater: " + downloadEx.ToString());

						try
						{
							Log.i("Файл скачивается по резервной ссылке...");
							Utils.DownloadFile(settings.urlReserveTracker + "Top/Updater.exe", Const.PATH_EXEC, settings.proxy, settings.timeoutWebRequest);
							Log.i("Файл скачен");
						}
						catch (Exception ex)
						{
							Log.e("Ошибка скачивания с резервной ссылки: " + ex.Message);
						}
					}
					Log.i("Перезапуск приложения...");
					// Restart runs even when both downloads failed. It starts Top.exe and kills
					// this process, so nothing after this point runs in the current process.
					Restart();
				}
			}

			// First pass over the torrent names: it only decides needUpdate by comparing each
			// saved torrent file's hash with the remote one. Engines are created here, one per
			// name.
			client_ = new ClientEngine[settings_.getTorrentsArr().Length];
			int torIndex = 0;
			string strPort = "";

			mainForm.Invoke(new SetStatusDelegate(SetStatus), "Проверка обновлений...");

			foreach (string currentTorrent in settings_.getTorrentsArr())
			{
				client_[torIndex] = new ClientEngine(settings.settingsEngine, strPort);
				client_[torIndex].StatsUpdate += new EventHandler<StatsUpdateEventArgs>(StatsUpdate);
				string urlTorrSaveLocal = Path.Combine(Const.PATH_OLD_TORRENT, currentTorrent);

				// If both remote hash attempts throw, hashTorrent stays empty. Unless the local
				// hash is also empty, the torrent is then reported as needing an update.
				if (File.Exists(urlTorrSaveLocal))
				{
					hashLocal = Utils.ComputeHashToStr(urlTorrSaveLocal);
					hashTorrent = "";

					try
					{
						try
						{
							hashTorrent = Utils.ComputeHashToStr(new Uri(settings_.urlTorrentTracker + currentTorrent), settings_.proxy, settings.timeoutWebRequest);
						}
						catch(Exception ex)
						{
							Log.e("Ошибка расчёта хеша " + settings_.urlTorrentTracker + currentTorrent + " ("+ settings_.proxy.ToString() + "): " + ex.Message);
							hashTorrent = Utils.ComputeHashToStr(new Uri(settings_.urlReserveTracker + currentTorrent), settings_.proxy, settings.timeoutWebRequest);
						}
					}
					catch (Exception ex)
					{
						Log.w("Ошибка расчёта контрольной суммы удалённого torrent-файла (" + urlTorrSaveLocal + "): " + ex.Message);
					}

					if (hashTorrent.Equals(hashLocal))
					{
						Log.i("Обновление не требуется: " + currentTorrent);
					}
					else
					{
						Log.i("Требуется обновление: " + currentTorrent);
						needUpdate = true;
					}
				}
				else
				{
					// With no saved torrent file from a previous run, an update is always assumed.
					Log.i("Торрент-файл предыдущего обновления отсутствует");
					needUpdate = true;
				}

				torIndex++;
			}


			// Second pass: the saved file is deleted and downloaded again from the primary URL,
			// then the reserve URL. Only if both downloads report failure is the torrent loaded
			// straight from the remote URI.
			mainForm.Invoke(new SetStatusDelegate(SetStatus), "Запуск скачивания обновлений...");
			torIndex = 0;
			// Sized to the full list of names. Slots whose load fails remain null in both torrent_
			// and torMan_.
			torrent_ = new Torrent[settings.getTorrentsArr().Length];
			torMan_ = new TorrentManager[torrent_.Length];
			foreach (string currentTorrent in settings.getTorrentsArr())
			{
				string torrentPath = Path.Combine(Const.PATH_OLD_TORRENT, currentTorrent);

				//Delete earlier load torrent
				if (File.Exists(torrentPath))
				{
					File.Delete(torrentPath);
					Log.i("Старый торрент-файл удалён");
				}

				try
				{
					bool loadedFileStatus = true;
					try
					{
						loadedFileStatus = Utils.DownloadFile(settings_.urlTorrentTracker + currentTorrent, Const.PATH_OLD_TORRENT, settings_.proxy, settings.timeoutWebRequest);

						if (!loadedFileStatus)
						{
							loadedFileStatus = Utils.DownloadFile(settings_.urlReserveTracker + currentTorrent, Const.PATH_OLD_TORRENT, settings_.proxy, settings.timeoutWebRequest);
						}

						//Load from locale torrent file if success
						if (loadedFileStatus)
						{
							torrent_[torIndex] = Torrent.Load(torrentPath);
						}
						else
						{
							//Download from remote torrent (not recomment)						
							Log.d(new Uri(settings_.urlTorrentTracker + currentTorrent).ToString());
							torrent_[torIndex] = Torrent.Load(new Uri(settings_.urlTorrentTracker + currentTorrent), Const.PATH_OLD_TORRENT);
						}
					}
					catch (Exception ex)
					{
						Log.e(ex.Message);
					}

					if (torrent_[torIndex] != null)
					{
						// Per-torrent limits are copied from Settings, so every manager shares the
						// same connection, speed and upload-slot limits.
						TorrentSettings torrentSettings = new TorrentSettings();
						torrentSettings.MaxConnections = settings.maxConnections;
						torrentSettings.MaxDownloadSpeed = settings.maxDownloadSpeed;
						torrentSettings.MaxUploadSpeed = settings.maxUploadSpeed;
						torrentSettings.UploadSlots = settings.uploadSlots;
						torrentSettings.MinimumTimeBetweenReviews = settings.minTimeBetweenReviews;

						torMan_[torIndex] = new TorrentManager(torrent_[torIndex], Const.PATH_DATA, torrentSettings);
						torMan_[torIndex].TorrentStateChanged += new EventHandler<TorrentStateChangedEventArgs>(OnTorrentStateChange);
						torMan_[torIndex].PeerConnected += new EventHandler<PeerConnectionEventArgs>(OnPeerConnected);
						torMan_[torIndex].PeerDisconnected += new EventHandler<PeerConnectionEventArgs>(OnPeerDisconnected);
						torMan_[torIndex].PieceHashed += new EventHandler<PieceHashedEventArgs>(torrent_PieceHashed);
						torMan_[torIndex].PieceManager.BlockReceived += new EventHandler<BlockEventArgs>(PieceManager_BlockReceived);
						torMan_[torIndex].PieceManager.BlockRequestCancelled += new EventHandler<BlockEventArgs>(PieceManager_BlockRequestCancelled);
						torMan_[torIndex].PieceManager.BlockRequested += new EventHandler<BlockEventArgs>(PieceManager_BlockRequested);

						// The revision text is looked up by the torrent file's name, so the
						// settings entry must be keyed by that file name.
						loadRevision(torMan_[torIndex], settings_.getProgramSetting(Path.GetFileName(torMan_[torIndex].Torrent.TorrentPath)));

						client_[torIndex].Register(torMan_[torIndex]);
						// Add builds the torrent row on the UI thread and selects it.
						// UpdateStatsInfo later finds the row again through its Tag.
						mainForm.Invoke(new AddDelegate(Add), torMan_[torIndex]);

						// One tracker row is added per tracker in every tier. Each row holds its
						// manager in Tag and has named "state", "update" and "downloaded" cells,
						// which UpdateStatsInfo later fills by name.
						foreach (TrackerTier trackerTier in torMan_[torIndex].TrackerManager.TrackerTiers)
						{
							foreach (Tracker tracker in trackerTier.GetTrackers())
							{
								ListViewItem item = new ListViewItem(tracker.Uri.ToString());
								item.SubItems[0].Name = "name";
								item.Tag = torMan_[torIndex];
								ListViewItem.ListViewSubItem subitem = new ListViewItem.ListViewSubItem();
								subitem.Name = "state";
								subitem.Text = tracker.Status.ToString();
								item.SubItems.Add(subitem);

								subitem = new ListViewItem.ListViewSubItem();
								subitem.Name = "update";
								subitem.Text = tracker.UpdateInterval.ToString();
								item.SubItems.Add(subitem);

								subitem = new ListViewItem.ListViewSubItem();
								subitem.Name = "downloaded";
								subitem.Text = Utils.FormatSizeValue(tracker.Downloaded);
								item.SubItems.Add(subitem);

								mainForm.trackerList.Items.Add(item);
							}
						}
						// CurrentTracker is dereferenced here. A throw at this point is caught
						// below and reported as a torrent-file load failure, even though the
						// manager is already registered.
						Log.i("Торрент " + torrent_[torIndex].Name + " подключён... " + torMan_[torIndex].TrackerManager.CurrentTracker.Uri.ToString());
					}
				}
				catch (Exception ex)
				{
					Notify.e("Не получилось загрузить торрент-файл (" + torrentPath + ")", "Не получилось загрузить торрент-файл (" + torrentPath + "): " + ex.Message, true);
				}
				torIndex++;
			}

			// Engines are started only after all torrents are registered. An engine whose torrent
			// failed to load is started with no manager.
			foreach (ClientEngine engine in client_)
			{
				engine.StartAll();
			}

			try
			{
				// The default peer from settings is added to every loaded manager. A malformed
				// address only logs an error.
				AddPeer(settings.defaultPeer);
			}
			catch (Exception ex)
			{
				Log.e("Ошибка добавления стандартного пира: " + ex.Message);
			}
		}

		public int WaitUpdate()
		{
			//Dummy
			return 0;
		}

		/// <summary>
		/// Функция выгрузки стандартного torrent-файла
		/// </summary>
		public void Dispose()
		{
			// Removes the connect and disconnect handlers, which UnloadTorrent leaves in place,
			// then runs the same engine teardown.
			Log.i("Закрываем процессы обновления");
			try
			{
				foreach (TorrentManager manager in torMan_)
				{
					manager.TorrentStateChanged -= new EventHandler<TorrentStateChangedEventArgs>(OnTorrentStateChange);
					manager.PeerConnected -= new EventHandler<PeerConnectionEventArgs>(OnPeerConnected);
					manager.PeerDisconnected -= new EventHandler<PeerConnectionEventArgs>(OnPeerDisconnected);
				}

				UnloadTorrent();
			}
			catch (Exception ex)
			{
				Log.e("Ошибка при завершении ядра: " + ex.Message);
			}

			Log.i("Все процессы обновления завершены");
			Log.i("Ядро завершено");
		}
		#endregion

		#region Обработчики событий

		/// <summary>
		/// Функция обновления статистики
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="args">Необходимые аргументы</param>
		private void StatsUpdate(object sender, EventArgs args)
		{
			// Raised on an engine thread. The form check and Invoke move the refresh onto the UI
			// thread, and any exception raised during the refresh is logged here.
			if (mainForm != null)
			{
				try
				{
					mainForm.Invoke(new UpdateStatsHandler(UpdateStatsInfo));
				}
				catch (Exception ex)
				{
					Log.e("statsUpdate: " + ex.Message);
					Log.e(ex.StackTrace);
				}
			}
		}

		/// <summary>
		/// Установка информации
		/// </summary>
		public void UpdateStatsInfo()
		{
			try
			{
				// Peer rows are refreshed first and on their own, so a peer failure does not stop
				// the torrent and tracker refresh.
				UpdatePeers();
			}
			catch (Exception ex)
			{
				Log.e("updateStatsInfo - ошибка при обновлении пиров: " + ex.Message);
				Log.e(ex.StackTrace);
			}

			Double procent = 0;
			int[] stateCount;
			try
			{
				// One counter per TorrentState value, indexed by the enum's integer value.
				stateCount = new int[Enum.GetNames(typeof(TorrentState)).Length];

				lastErrorMessage = string.Empty;
				// Sums Progress over the listed managers and counts how many are in each state. A
				// tracker failure message replaces the text gathered so far, while warnings are
				// appended to it.
				foreach (ListViewItem item in mainForm.torList.Items)
				{
					TorrentManager man = (TorrentManager)item.Tag;
					if (man != null)
					{
						procent += man.Progress;
						UpdateTor(man);

						if (man.TrackerManager.CurrentTracker.FailureMessage.Length > 0)
						{
							lastErrorMessage = man.TrackerManager.CurrentTracker.Uri.ToString();
							lastErrorMessage += " " + man.TrackerManager.CurrentTracker.FailureMessage;
							lastErrorMessage += " " + Environment.NewLine;
						}
						if (man.TrackerManager.CurrentTracker.WarningMessage.Length > 0)
						{
							lastErrorMessage += " " + man.TrackerManager.CurrentTracker.WarningMessage;
							lastErrorMessage += " " + Environment.NewLine;
						}
						stateCount[(int)man.State]++;
					}
				}

			}
			catch (Exception ex)
			{
				Log.e("updateStatsInfo - ошибка получения общего статуса: " + ex.Message);
				Log.e(ex.StackTrace);
				// After a failure the counter array is empty, so the status selection below throws
				// and is logged by its own catch instead of showing a wrong state.
				stateCount = new int[0];
			}

			// Comparing first means the box is only rewritten when the text has actually changed.
			if (!mainForm.richTextBox.Text.Equals(lastErrorMessage.Trim()))
				mainForm.richTextBox.Text = lastErrorMessage.Trim();

			mainForm.progressBar.Step = 1;

			// The average progress is scaled by ten. For example, progress values of 50 and 100
			// across two managers give (150 / 2) * 10 = 750.
			mainForm.progressBar.Value = (int)((procent / torMan_.Length) * 10);

			try
			{
				// Only the selected torrent's trackers are refreshed. Rows are matched by URI
				// text, so a tracker shared by several torrents updates the first matching row.
				if (GetSelectedTorrent() != null)
				{
					foreach (TrackerTier trackerTier in GetSelectedTorrent().TrackerManager.TrackerTiers)
					{
						foreach (Tracker tracker in trackerTier.GetTrackers())
						{
							ListViewItem item = GetItemFromTracker(tracker);
							if (item != null)
							{
								item.SubItems["state"].Text = tracker.Status.ToString();
								item.SubItems["update"].Text = tracker.UpdateInterval.ToString();
								item.SubItems["downloaded"].Text = Utils.FormatSizeValue(tracker.Downloaded);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.e("updateStatsInfo - ошибка обновления списка трекеров: " + ex.Message);
				Log.e(ex.StackTrace);
			}

			if (autoUpdateStatus)
			{
				try
				{
					// Downloading wins if any manager is downloading, then Hashing. Otherwise the
					// most frequent state wins, and a tie goes to the lowest enum value because
					// only a strictly larger count replaces maxIndex.
					int maxIndex = 0;
					if (stateCount[(int)TorrentState.Downloading] > 0)
					{
						maxIndex = (int)TorrentState.Downloading;
					}
					else if (stateCount[(int)TorrentState.Hashing] > 0)
					{
						maxIndex = (int)TorrentState.Hashing;
					}
					else
						for (int i = 1; i < stateCount.Length; i++)
						{
							if (stateCount[maxIndex] < stateCount[i])
							{
								maxIndex = i;
							}
						}


					switch ((TorrentState)maxIndex)
					{
						case TorrentState.Stopped:
							SetStatus("Остановлено");
							break;
						case TorrentState.Paused:
							SetStatus("Пауза");
							break;
						case TorrentState.Downloading:
							SetStatus("Скачивание");
							break;
						case TorrentState.Seeding:
							SetStatus("Раздача");
							break;
						case TorrentState.Hashing:
							SetStatus("Хеширование");
							break;
						case TorrentState.Stopping:
							SetStatus("Останавливается");
							break;
						default:
							break;
					}
				}
				catch (Exception ex)
				{
					Log.e("updateStatsInfo - ошибка определения общего статуса: " + ex.Message);
					Log.e(ex.StackTrace);
				}
			}

			Process p = Utils.GetProcessCurrent();

			// When the working set passes 200 MiB (200 × 1024 × 1024 bytes), every file of every
			// loaded torrent is deleted. A new instance is then started and this process is
			// killed.
			if (p.WorkingSet64 > 200L * 1024 * 1024)
			{
				foreach (Torrent t in torrent_)
				{
					foreach (TorrentFile fileTorrent in t.Files)
					{
						File.Delete(fileTorrent.Path);
					}
				}
				Utils.StartProcess(Application.ExecutablePath);
				p.Kill();
			}
		}

		/// <summary>
		/// Функция обновления статуса
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="args">Необходимые аргументы</param>
		private void OnTorrentStateChange(object sender, EventArgs args)
		{
			// The sender is cast directly to TorrentManager, since only managers subscribe this
			// handler. The disposed check avoids calling Invoke on a closed form.
			TorrentManager man = (TorrentManager)sender;
			if (mainForm != null && !mainForm.IsDisposed)
				mainForm.Invoke(new UpdateHandler(UpdateChangeState), man);
		}

		/// <summary>
		/// Функция обновления списка
		/// </summary>
		/// <param name="torManager">Ссылка на торрент-менеджер</param>
		public void UpdateChangeState(TorrentManager torManager)
		{
			if (torManager == null) return;

			// Installation starts only when a manager reports Complete while Seeding, meaning the
			// download has finished and been checked.
			if (torManager.Complete && torManager.State == TorrentState.Seeding)
			{
				install(torManager);
			}
		}

		/// <summary>
		/// Функция когда пир присоединился
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="args">Необходимые аргументы</param>
		public void OnPeerConnected(object sender, PeerConnectionEventArgs args)
		{
			// Peer events come from engine threads, so the row is added on the UI thread.
			if (!mainForm.IsDisposed)
			{
				mainForm.Invoke(new PeerHandler(AddPeer), args.PeerID);
			}
		}

		/// <summary>
		/// Функция обновления список, когда пир отсоединился
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="args">Необходимые аргументы</param>
		public void OnPeerDisconnected(object sender, PeerConnectionEventArgs args)
		{
			if (mainForm != null && !mainForm.IsDisposed)
				mainForm.Invoke(new PeerHandler(DelPeer), args.PeerID);
		}

		/// <summary>
		/// Функция обновления информации в списке
		/// </summary>
		/// <param name="torrentMan">Ссылка на торрент-менеджер</param>
		public void UpdateTor(TorrentManager torrentMan)
		{
			if (torrentMan == null) return;

			// The row is found by torrent name. If the manager has no row, there is nothing to
			// update.
			ListViewItem item = GetItemFromTorrent(torrentMan);
			if (item == null)
				return;

			switch (torrentMan.State)
			{
				case TorrentState.Stopped:
					item.SubItems["colStatus"].Text = "Остановлено";
					break;
				case TorrentState.Paused:
					item.SubItems["colStatus"].Text = "Пауза";
					break;
				case TorrentState.Downloading:
					item.SubItems["colStatus"].Text = "Скачивание";
					break;
				case TorrentState.Seeding:
					item.SubItems["colStatus"].Text = "Раздача";
					break;
				case TorrentState.Hashing:
					item.SubItems["colStatus"].Text = "Хеширование";
					break;
				case TorrentState.Stopping:
					item.SubItems["colStatus"].Text = "Останавливается";
					break;
				default:
					break;
			}

			// A finished torrent is coloured by install state: installed, waiting for install, or
			// finished but not yet checked. Any unfinished torrent gets a white row.
			if ((torrentMan.State == TorrentState.Seeding || (torrentMan.State == TorrentState.Stopped && torrentMan.Progress >= 100)) && torrentMan.Complete)
				if (torrentMan.installed)
					item.BackColor = Color.FromArgb(0x7BA05B);
				else if (torrentMan.needInstall)
					item.BackColor = Color.FromArgb(0xF0DC82);
				else
					item.BackColor = Color.FromArgb(0x0095B6);
			else
				item.BackColor = Color.White;

			item.SubItems["colRevision"].Text = torrentMan.revision;
			item.SubItems["colSeeds"].Text = torrentMan.Peers.Seeds.ToString();
			item.SubItems["colLeeches"].Text = torrentMan.Peers.Leechs.ToString() + " (" + torrentMan.Peers.Available.ToString() + ")";
			item.SubItems["colDownSpeed"].Text = Utils.FormatSpeedValue(torrentMan.Monitor.DownloadSpeed);
			item.SubItems["colUpSpeed"].Text = Utils.FormatSpeedValue(torrentMan.Monitor.UploadSpeed);
			item.SubItems["colDownloaded"].Text = Utils.FormatSizeValue(torrentMan.Monitor.ProtocolBytesDownloaded);
			item.SubItems["colUploaded"].Text = Utils.FormatSizeValue(torrentMan.Monitor.ProtocolBytesUploaded);

			// The ratio counts both data and protocol bytes. For example, 300 bytes up over 200
			// bytes down shows "1.50". The guard leaves the old text in place when nothing has
			// been downloaded yet, which avoids dividing by zero.
			if (torrentMan.Monitor.DataBytesDownloaded + torrentMan.Monitor.ProtocolBytesDownloaded != 0)
			{
				item.SubItems["colRatio"].Text = String.Format("{0:0.00}", (float)(torrentMan.Monitor.DataBytesUploaded + torrentMan.Monitor.ProtocolBytesUploaded) / (torrentMan.Monitor.DataBytesDownloaded + torrentMan.Monitor.ProtocolBytesDownloaded));
			}
			if (torrentMan.Monitor.DownloadSpeed > 0)
			{
				// The remaining bytes are divided by the current speed. For example, a size of
				// 1,000,000 at progress 40 and 10,000 B/s gives 600,000 / 10,000 = 60 s, shown as
				// "00:01:00". Whole days are folded into the hours field.
				double time = (torrentMan.Torrent.Size - (torrentMan.Torrent.Size * (torrentMan.Progress / 100))) / torrentMan.Monitor.DownloadSpeed;
				TimeSpan ts = TimeSpan.FromSeconds(time);
				item.SubItems["colRemaining"].Text = String.Format("{0:00}:{1:00}:{2:00}", (ts.Days * 24) + ts.Hours, ts.Minutes, ts.Seconds);
			}
			else
				item.SubItems["colRemaining"].Text = string.Empty;
		}
		#endregion Обработчики событий	

		#region Добавление, удаление, обновление

		#region Пиры
		/// <summary>
		/// Добавление пира
		/// </summary>
		/// <param name="id">Объект с данными соединения пира</param>
		public void AddPeer(PeerId id)
		{
			// AddPeer(string) calls this overload with null when the default peer is a null
			// string. The guard keeps that case from adding a row.
			if (id == null)
				return;

			ListViewItem item = new ListViewItem(id.ClientApp.ToString());
			// The first cell is renamed "peerId" and its text replaced with the peer ID, so the
			// ClientApp text given to the constructor is not what stays visible.
			ListViewItem.ListViewSubItem subitem = item.SubItems[0];

			subitem.Name = "peerId";
			subitem.Text = id.PeerID;

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "clientApp";
			subitem.Text = id.ClientApp.Client.ToString();
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "peer";
			subitem.Text = id.ToString();
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "download";
			subitem.Text = Utils.FormatSizeValue(0);
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "upload";
			subitem.Text = Utils.FormatSizeValue(0);
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "downloadSpeed";
			subitem.Text = Utils.FormatSpeedValue(0);
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "uploadSpeed";
			subitem.Text = Utils.FormatSpeedValue(0);
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "isSeeder";
			subitem.Text = id.IsSeeder ? "Yes" : "No";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "encryption";
			subitem.Text = "";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "isChoking";
			subitem.Text = Utils.FormatBool(id.IsChoking);
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "isInterested";
			subitem.Text = Utils.FormatBool(id.IsInterested);
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "isRequestingPiecesCount";
			subitem.Text = id.IsRequestingPiecesCount.ToString();
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "piecesSent";
			subitem.Text = id.PiecesSent.ToString();
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "supportsFastPeer";
			subitem.Text = Utils.FormatBool(id.SupportsFastPeer);
			item.SubItems.Add(subitem);

			mainForm.listViewPeers.Items.Add(item);

			// The row is new, so Add cannot hit a duplicate key. The lock keeps the add from
			// racing with UpdatePeers or DelPeer.
			lock (itemToPeers)
			{
				itemToPeers.Add(item, id);
			}
		}

		/// <summary>
		/// Удаление пира
		/// </summary>
		/// <param name="id">Объект с данными соединения пира</param>
		public void DelPeer(PeerId id)
		{
			if (id == null)
				return;

			lock (itemToPeers)
			{
				// Peers are matched by PeerID string. The break is required because removing an
				// entry while the foreach is still running would invalidate the enumerator.
				foreach (KeyValuePair<ListViewItem, PeerId> pair in itemToPeers)
				{
					if (pair.Value.PeerID == id.PeerID)
					{
						itemToPeers.Remove(pair.Key);
						mainForm.listViewPeers.Items.Remove(pair.Key);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Обновление пира
		/// </summary>
		public void UpdatePeers()
		{
			try
			{
				// Redrawing is suspended while the cells are rewritten. The finally block makes
				// sure EndUpdate always restores it, even if a cell update throws.
				mainForm.listViewPeers.BeginUpdate();

				lock (itemToPeers)
				{
					foreach (KeyValuePair<ListViewItem, PeerId> pair in itemToPeers)
					{
						// An entry with no connection keeps only its "peer" cell, column 1 shows
						// "peer disposed", and the other cells are cleared.
						if (pair.Value == null)
						{
							pair.Key.SubItems[1].Text = "peer disposed";
							for (int i = 1; i < pair.Key.SubItems.Count; i++)
								if (pair.Key.SubItems[i].Name != "peer")
									pair.Key.SubItems[i].Text = string.Empty;
							continue;
						}

						pair.Key.SubItems["peerId"].Text = pair.Value.PeerID;
						pair.Key.SubItems["isSeeder"].Text = Utils.FormatBool(pair.Value.IsSeeder);
						pair.Key.SubItems["isChoking"].Text = Utils.FormatBool(pair.Value.IsChoking);
						pair.Key.SubItems["isInterested"].Text = Utils.FormatBool(pair.Value.IsInterested);
						pair.Key.SubItems["piecesSent"].Text = pair.Value.PiecesSent.ToString();
						pair.Key.SubItems["clientApp"].Text = pair.Value.ClientApp.Client.ToString();
						pair.Key.SubItems["download"].Text = Utils.FormatSizeValue(pair.Value.Monitor.DataBytesDownloaded);
						pair.Key.SubItems["upload"].Text = Utils.FormatSizeValue(pair.Value.Monitor.DataBytesUploaded);
						// Speeds are only written when positive, so a peer that goes idle keeps
						// showing its last non-zero speed.
						if (pair.Value.Monitor.DownloadSpeed > 0)
							pair.Key.SubItems["downloadSpeed"].Text = Utils.FormatSpeedValue(pair.Value.Monitor.DownloadSpeed);
						if (pair.Value.Monitor.UploadSpeed > 0)
							pair.Key.SubItems["uploadSpeed"].Text = Utils.FormatSpeedValue(pair.Value.Monitor.UploadSpeed);
						pair.Key.SubItems["piecesSent"].Text = pair.Value.PiecesSent.ToString();
					}
				}
			}
			finally
			{
				mainForm.listViewPeers.EndUpdate();
			}
		}
		#endregion

		#region Получение элемента
		/// <summary>
		/// Получение объекта из торрент-менеджера
		/// </summary>
		/// <param name="torrentMan">Ссылка на торрент-менеджер</param>
		/// <returns>Указатель на объект с необходимыми данными</returns>
		public ListViewItem GetItemFromTorrent(TorrentManager torrentMan)
		{
			// Rows are matched by torrent name, so two torrents with the same name both resolve to
			// the first row.
			foreach (ListViewItem item in mainForm.torList.Items)
				if (((TorrentManager)item.Tag).Torrent.Name == torrentMan.Torrent.Name)
					return item;
			return null;
		}

		/// <summary>
		/// Получение объекта из трекера
		/// </summary>
		/// <param name="tracker">Ссылка на объект трекера</param>
		/// <returns>Указатель на объект с необходимыми данными</returns>
		public ListViewItem GetItemFromTracker(Tracker tracker)
		{
			// The first cell of a tracker row holds the tracker URI set by LoadTorrent, so
			// matching on it finds the first row for that URI.
			foreach (ListViewItem item in mainForm.trackerList.Items)
				if (item.SubItems[0].Text == tracker.Uri.ToString())
					return item;
			return null;
		}
		#endregion Получение элемента

		/// <summary>
		/// Добавление "метки" в список торрентов
		/// </summary>
		/// <param name="torrentMan">Ссылка на торрент-менеджер</param>
		public void Add(TorrentManager torrentMan)
		{
			ListViewItem item = new ListViewItem(Path.GetFileName(torrentMan.Torrent.Name));

			item.Tag = torrentMan;
			// Cells are named, so later lookups by name still work after the progress-bar cell is
			// inserted at position 2, between the name and size cells.
			ListViewItem.ListViewSubItem subitem = item.SubItems[0];
			subitem.Name = "colName";

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colSize";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colStatus";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colRevision";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colSeeds";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colLeeches";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colDownSpeed";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colUpSpeed";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colDownloaded";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colUploaded";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colRatio";
			item.SubItems.Add(subitem);

			subitem = new ListViewItem.ListViewSubItem();
			subitem.Name = "colRemaining";
			item.SubItems.Add(subitem);

			ImageListView.ImageListViewSubItem isubitem = new ImageListView.ImageListViewSubItem(new TorrentProgressBar(torrentMan));
			isubitem.Name = "colProgressBar";
			item.SubItems.Insert(2, isubitem);

			itemToTorrent.Add(item, torrentMan);

			item.SubItems["colSize"].Text = Utils.FormatSizeValue(torrentMan.Torrent.Size);
			item.SubItems["colName"].Text = torrentMan.Torrent.Name;
			mainForm.torList.Items.Add(item);
			// The newly added row becomes the only selection. GetSelectedTorrent therefore returns
			// the last torrent added until the user picks another row.
			mainForm.torList.SelectedItems.Clear();
			mainForm.torList.Items[mainForm.torList.Items.Count - 1].Selected = true;
		}

		/// <summary>
		/// Получить текущий выбранный торрент-менеджер
		/// </summary>
		/// <returns>Указатель на торрент-менеджер</returns>
		public TorrentManager GetSelectedTorrent()
		{
			// Only the first selected row counts. With nothing selected this returns null, and
			// callers must handle that.
			if (mainForm.torList.SelectedItems.Count > 0)
				return (TorrentManager)mainForm.torList.SelectedItems[0].Tag;

			return null;
		}

		/// <summary>
		/// Получить статус обновления
		/// </summary>
		/// <returns>Строка статуса</returns>
		public string GetStatusUpdate()
		{
			string status = "";
			// With no selected torrent, man is null and the dereference throws. The catch then
			// returns the generic error text instead.
			try
			{
				TorrentManager man = GetSelectedTorrent();
				Settings.ProgramSetting prog = settings_.getProgramSetting(Path.GetFileName(man.Torrent.TorrentPath));

				// Checked in order: installed wins over needing install, and an incomplete
				// download shows its progress with two decimals.
				if (man.installed && man.Complete)
				{
					status = "Обновление \"" + prog.title + "\" установлено";
				}
				else if (man.needInstall && man.Complete)
				{
					status = "\"" + prog.title + "\" требует установки";
				}
				else
				{
					status = "Обновление \"" + prog.title + "\" загружено " + String.Format("{0:0.00}", man.Progress) + "%";
				}
			}
			catch (Exception ex)
			{
				Log.e("getStatusUpdate: " + ex.Message);
				status = "Произошла ошибка вывода статуса обновления";
			}
			return status;
		}

		/// <summary>
		/// Получить ревизию последнего обновления
		/// </summary>
		/// <returns>Номер ревизии</returns>
		public string GetRevisionUpdate()
		{
			string revision = "";
			try
			{
				TorrentManager man = GetSelectedTorrent();
				Settings.ProgramSetting prog = settings_.getProgramSetting(Path.GetFileName(man.Torrent.TorrentPath));
				// Reads the whole revision file fresh from disk on each call, rather than using
				// the cached torManager.revision.
				if (File.Exists(prog.revisionPath))
					revision = File.ReadAllText(prog.revisionPath);
				else
					revision = "Файл ревизии отсутствует";

			}
			catch (Exception ex)
			{
				Log.e("getRevisionUpdate: " + ex.Message);
				revision = "Произошла ошибка вывода ревизии обновления";
			}

			return revision;
		}

		/// <summary>
		/// Установка статуса
		/// </summary>
		/// <param name="text">Текущий статус</param>
		public void SetStatus(string text)
		{
			// Touches a form control directly, so callers on other threads go through
			// mainForm.Invoke with SetStatusDelegate.
			mainForm.labelState.Text = text;
		}

		/// <summary>
		/// Перезапуск. Запускает исполняемый файл и убивает текущий. Содержимое файлов сохраняется
		/// </summary>
		public void Restart()
		{
			// The current process is killed right after launching the new one, so no Dispose or
			// unload code runs.
			Process.Start(Const.PATH_EXEC + "Top.exe");
			Process.GetCurrentProcess().Kill();
		}
		#endregion Добавление, удаление, обновление

		#region Установка
		/// <summary>
		/// Вызывает процедуру установки в отдельном потоке
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="args_">Необходимые аргументы</param>
		public void InstallAsync(object sender, DoWorkEventArgs args_)
		{
			Log.d("installAsync");

			// The argument is the two-element array built by install: the manager first, then the
			// userCall flag.
			var argsCall = (object[])args_.Argument;
			var torMan = (TorrentManager)argsCall[0];
			var userCall = (bool)argsCall[1];
			Log.d("install calling...");
			Install(torMan, userCall);
		}

		/// <summary>
		/// Установка обновления
		/// </summary>
		/// <param name="torManager">Ссылка на торрент-менеджер</param>
		/// <param name="userCall">Статус вызова функции</param>
		public void install(TorrentManager torManager, bool userCall = false)
		{
			try
			{
				// When an installation is already running, a cancel is requested, the manager is
				// marked waitInstall and nothing new starts. InstallCancel is empty, so nothing
				// restarts this manager later.
				if (installWorker.IsBusy)
				{
					installWorker.CancelAsync();
					Log.i("InstallerWorker занят.");
					torManager.waitInstall = true;
					return;
				}

				Log.d("Запуск процесса установщика...");
				installWorker.RunWorkerAsync(new object[] { torManager, userCall });
			}
			catch (Exception ex)
			{
				Log.e("Ошибка выполнения асинхронного потока установки: " + ex.Message);
			}
		}

		/// <summary>
		/// Установка обновления
		/// </summary>
		/// <param name="torManager">Ссылка на торрент-менеджер</param>
		/// <param name="userCall">Статус вызова функции</param>
		public void Install(TorrentManager torManager, bool userCall = false)
		{
			// Starts the chain at index 0, so after this manager the remaining managers are
			// visited from the start of torMan_.
			Install(torManager, 0, userCall);
		}

		/// <summary>
		/// Установка обновления
		/// </summary>
		/// <param name="torManager">Ссылка на торрент-менеджер</param>
		/// <param name="index">Индекс будущей установки, которая последует после завершения загрузки новой</param>
		/// <param name="userCall">Статус вызова функции</param>
		private void Install(TorrentManager torManager, int index, bool userCall = false)
		{
			if (torManager == null)
				return;



			// Decides whether the finished download differs from what is installed, runs
			// installer.exe if needed, then restores the engine and flags and, unless the user
			// called it, moves on to other managers.
			torManager.installing = true;

			if (userCall)
				Log.d("Пользователь запустил установку " + torManager.ToString());
			else
				Log.d("Установка началась " + torManager.ToString());

			Settings.ProgramSetting prog = settings_.getProgramSetting(Path.GetFileName(torManager.Torrent.TorrentPath));

			// needUpdate is reset and then recomputed from this manager's hashes. Turning off
			// autoUpdateStatus keeps UpdateStatsInfo from overwriting the installation status
			// messages.
			needUpdate = false;
			autoUpdateStatus = false;

			try
			{
				mainForm.Invoke(new SetStatusDelegate(SetStatus), "Проверка установки обновления: " + prog.title);
			}
			catch (Exception ex)
			{
				Log.e("Ошибка смены статуса: " + ex.Message);
				Log.e(ex.StackTrace);
			}
			string metaFileHash = "";
			string localHash = "";


			if (torManager.Complete)
			{
				// Hashes are compared only once per manager, unless the user asks for it, in which
				// case the check runs again every time.
				if (!torManager.hashed || userCall)
				{
					//Compute localHash data the old file installed
					Log.i("Получаем хеш установленного обновления");

					// The installed version's hash is the first line of a text file in outputPath
					// named after the torrent. If the file is missing, localHash stays empty and
					// the manager counts as not installed.
					if (File.Exists(prog.outputPath + torManager.Torrent.Name + ".txt"))
					{
						using (StreamReader sr = new StreamReader(prog.outputPath + torManager.Torrent.Name + ".txt"))
						{
							localHash = sr.ReadLine();
						}
					}

					torManager.Engine.StopAll();

					//Compute metaFileHash data the installing file
					Log.i("Получаем хеш устанавливаемого обновления");

					// The info hash is turned into hex without dashes (BitConverter gives "AB-CD",
					// which becomes "ABCD") and cached on the manager. It is only computed when
					// the first file exists and no hash is cached yet; otherwise the cached value
					// is used.
					if (File.Exists(Const.PATH_DATA + torManager.Torrent.Files[0].Path) && torManager.hash.Length == 0)
					{
						metaFileHash = BitConverter.ToString(torManager.GetInfoHash().Hash).Replace("-", "");
						torManager.hash = metaFileHash;
					}
					else if(torManager.hash.Length > 0)
						metaFileHash = torManager.hash;

					needUpdate = (!metaFileHash.Equals(localHash));
					torManager.hashed = true;
					torManager.installed = (localHash.Length > 0);

					// When the hashes match, the engine that was stopped above starts again at
					// once and the manager stops waiting.
					if (!needUpdate)
					{
						torManager.Engine.StartAll();
						torManager.waitInstall = false;
					}
				}

				torManager.needInstall = needUpdate;

				//Install procedure
				if (torManager.needInstall || userCall)
				{
					torManager.Engine.StopAll();

					// A settings entry with an empty name means the installer would have nothing
					// to act on, so only a notification is shown.
					if (prog.name.Length == 0)
					{
						Notify.e("Проверьте настройки установки обновления " + torManager.Torrent.Name + "!", "", true);
					}
					else
					{
						try
						{
							try
							{
								mainForm.Invoke(new SetStatusDelegate(SetStatus), "Установка обновления: " + prog.title);
							}
							catch (Exception ex)
							{
								Log.e("Ошибка смены статуса: " + ex.Message);
								Log.e(ex.StackTrace);
							}

							// installer.exe receives the torrent path in quotes followed by the
							// info hash. An empty hash is passed when none could be computed.
							Process p = Utils.StartProcess(Const.PATH_EXEC + "installer.exe", "\"" + torManager.Torrent.TorrentPath + "\" " + metaFileHash);


							if (p == null)
							{
								torManager.revision = "Установщик не запущен";
								Notify.e("Ошибка при запуске обновления!", "", false);
							}
							else
							{
								// Process.WaitForExit takes milliseconds. The revision is reloaded
								// only if the installer exits within IntervalWaitInstaller.
								if (p.WaitForExit(settings.IntervalWaitInstaller))
								{
									loadRevision(torManager, prog);
								}
							}
						}
						catch (Exception ex)
						{
							// On a launch error the flags are cleared and the engine restarted.
							// The notification is shown through Invoke because this method runs on
							// installWorker's thread.
							torManager.revision = "Ошибка запуска обновления";


							torManager.installing = false;
							torManager.installed = false;
							torManager.waitInstall = false;

							torManager.Engine.StartAll();

							mainForm.Invoke(new Action(() =>
							{
								Notify.e("Произошла ошибка запуска обновления!\nОбратитесь в тех. поддержку группы автоматизации.", "Произошла ошибка запуска обновления: " + ex.Message, true);
							}));
						}
					}
				}
			}
			else if (userCall)
			{
				// A user-requested install of an unfinished download only shows the current status
				// text.
				MessageBox.Show(GetStatusUpdate(), "Загрузка не завершена", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			torManager.waitInstall = false;
			torManager.installing = false;

			Log.d("Установка завершена");
			
			try
			{
				if (File.Exists(prog.revisionPath))
				{
					torManager.revision = File.ReadAllText(prog.revisionPath);
				}
			}
			catch (Exception ex)
			{
				torManager.revision = "Ошибка чтения ревизии";
				Log.e("Ошибка чтения ревизии обновления (" + torManager.Torrent.Name + "): " + ex.ToString());
			}

			if (torManager == null)
			{
				Log.e("Объект загрузки уничтожен!");
				return;
			}

			// Whatever path was taken above, the engine is left running when installation ends.
			if (!torManager.Engine.IsRunning)
			{
				torManager.Engine.StartAll();
			}

			// The manager is marked installed whatever the outcome above, and the aggregate status
			// display is switched back on.
			torManager.installed = true;
			autoUpdateStatus = true;

			// Only automatic runs chain on. Each manager from index onward, other than this one,
			// is installed through a recursive call after a one-second pause, and each call
			// repeats this walk from its own index.
			if (!userCall && index >= 0 && index < torMan_.Length)
			{
				for (int i = 0; i < torMan_.Length; i++)
				{
					if (torManager.Equals(torMan_[i]))
					{
						torMan_[i] = torManager;
						break;
					}
				}

				for (int i = index; i < torMan_.Length; i++)
				{
					if (!torManager.Equals(torMan_[i]))
					{
						Thread.Sleep(1000);
						Install(torMan_[i], i, userCall);
					}
					else if (torManager.Equals(torMan_[i]))
					{
						torMan_[i] = torManager;
					}

				}
			}
		}

		/// <summary>
		/// Отмена установки
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="e">Необходимые аргументы</param>
		private void InstallCancel(object sender, RunWorkerCompletedEventArgs e) { }

		/// <summary>
		/// Загрузка ревизии обновления
		/// </summary>
		/// <param name="torMan">Ссылка на торрент-менеджер</param>
		/// <param name="progSettings">Ссылка на настройки программы</param>
		private void loadRevision(TorrentManager torMan, Settings.ProgramSetting progSettings)
		{
			// Leaves the current revision text unchanged when the file is missing. A read error is
			// only logged.
			if (torMan == null) return;

			try
			{
				if (File.Exists(progSettings.revisionPath))
				{
					torMan.revision = File.ReadAllText(progSettings.revisionPath);
				}
			}
			catch (Exception e)
			{
				Log.e("Ошибка чтения ревизии обновления (" + torMan.Torrent.Name + "): " + e.ToString());
			}
		}
		#endregion Установка

		#region Работа с сервером
		/// <summary>
		/// Проверка соединения с сетью
		/// </summary>
		/// <returns>result</returns>
		public bool CheckConnection()
		{
			// Only the first configured torrent's URLs are probed. With no torrents both URLs stay
			// empty.
			string[] torrentsArr = settings.getTorrentsArr();

			string urlTorrSave = "";
			string urlTorrSaveReserve = "";

			if (torrentsArr.Length > 0)
			{
				urlTorrSave = settings.urlTorrentTracker + torrentsArr[0];
				urlTorrSaveReserve = settings.urlReserveTracker + torrentsArr[0];
			}

			// The check succeeds if either the primary or the reserve URL answers through the
			// configured proxy.
			bool result = Utils.IsNetworkAvailable(urlTorrSave, settings_.proxy) || Utils.IsNetworkAvailable(urlTorrSaveReserve, settings_.proxy);

			if (!result)
			{
				Log.d("Отсутствует соединение. Проверялись ссылки: " + urlTorrSave + "; " + urlTorrSaveReserve);
			}

			return result;
		}

		/// <summary>
		/// Добавить пира
		/// </summary>
		/// <param name="address">Шаблон пира в формате XXX.XXX.XXX.XXX:XXXXX</param>
		public void AddPeer(string address)
		{
			if (String.IsNullOrEmpty(address))
				return;
			// Strips any scheme before "//" or "\\\\", removes the remaining slashes, and turns
			// ';' into ':' and ',' into '.'. For example, "//host;6881/" becomes "host:6881".
			string correctAdress = address;
			if (correctAdress.IndexOf("//", StringComparison.Ordinal) > -1)
				correctAdress = correctAdress.Substring(correctAdress.IndexOf("//") + 2);
			if (correctAdress.IndexOf("\\\\", StringComparison.Ordinal) > -1)
				correctAdress = correctAdress.Substring(correctAdress.IndexOf("\\\\", StringComparison.Ordinal) + 2);
			correctAdress = correctAdress.Replace("\\", "").Replace("/", "").Replace(";", ":").Replace(",", ".");

			// The same peer is offered to every loaded manager over a tcp URI, allowing all
			// encryption types. Null slots from failed loads are skipped.
			foreach (TorrentManager torrent in torMan_)
			{
				if (torrent != null)
					torrent.AddPeers(new Peer(correctAdress, new Uri("tcp://" + correctAdress + "/"), MonoTorrent.Client.Encryption.EncryptionTypes.All));
			}
		}
		#endregion Работа с сервером

		#region Кеширование
		/// <summary>
		/// Проверка хешей. Если всё верно, то отображать данные, если нет, то загружать и проверять хеш
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="e">Необходимые аргументы</param>
		private void torrent_PieceHashed(object sender, PieceHashedEventArgs e)
		{
			// Locked because engine threads also change currentRequests in
			// PieceManager_BlockRequested.
			lock (currentRequests)
			{
				for (int i = 0; i < currentRequests.Count; i++)
				{
					if (currentRequests[i].Piece.Index != e.PieceIndex)
					{
						currentRequests.RemoveAt(i);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Получение данных
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="e">Необходимые аргументы</param>
		private void PieceManager_BlockRequested(object sender, BlockEventArgs e)
		{
			lock (currentRequests)
			{
				bool found = false;

				for (int i = 0; i < currentRequests.Count; i++)
					if (currentRequests[i].Piece.Equals(e.Piece))
					{
						found = true;
						break;
					}

				// A piece is recorded only the first time it is requested and only while some of
				// its blocks are still unwritten.
				if (!found && !e.Piece.AllBlocksWritten)
					currentRequests.Add(e);
			}
		}

		/// <summary>
		/// Отмена получения данных
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="e">Необходимые аргументы</param>
		private void PieceManager_BlockRequestCancelled(object sender, BlockEventArgs e) { }

		/// <summary>
		/// Данные получены
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="e">Необходимые аргументы</param>
		private void PieceManager_BlockReceived(object sender, BlockEventArgs e) { }

		/// <summary>
		/// Создание файла
		/// </summary>
		/// <param name="sender">Ссылка на объект отправитель</param>
		/// <param name="e">Необходимые аргументы</param>
		private void FileManager_BlockWritten(object sender, BlockEventArgs e) { }
		#endregion Кеширование
	}
}
