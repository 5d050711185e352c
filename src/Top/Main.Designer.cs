namespace Top
{
	partial class Main
	{
		/// <summary>
		/// Требуется конструктору
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Освободить все используемые ресурсы
		/// </summary>
		/// <param name="disposing">true, если управляемые ресурсы должны быть удалены</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Код, автоматически созданный конструктором форм Windows Forms

		/// <summary>
		/// Обязательный метод для поддержки конструктора
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.torList = new MonoTorrent.GUI.View.Control.ImageListView();
			this.trackerList = new System.Windows.Forms.ListView();
			this.listViewPeers = new System.Windows.Forms.ListView();
			this.richTextBox = new System.Windows.Forms.RichTextBox();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.labelState = new System.Windows.Forms.Label();
			this.labelStatusUpdate = new System.Windows.Forms.Label();
			this.labelRevision = new System.Windows.Forms.Label();
			this.buttonInstall = new System.Windows.Forms.Button();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.trayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.updateTimer = new System.Windows.Forms.Timer(this.components);
			this.colName = new System.Windows.Forms.ColumnHeader();
			this.colSize = new System.Windows.Forms.ColumnHeader();
			this.colProgressBar = new System.Windows.Forms.ColumnHeader();
			this.colStatus = new System.Windows.Forms.ColumnHeader();
			this.colRevision = new System.Windows.Forms.ColumnHeader();
			this.colSeeds = new System.Windows.Forms.ColumnHeader();
			this.colLeeches = new System.Windows.Forms.ColumnHeader();
			this.colDownSpeed = new System.Windows.Forms.ColumnHeader();
			this.colUpSpeed = new System.Windows.Forms.ColumnHeader();
			this.colDownloaded = new System.Windows.Forms.ColumnHeader();
			this.colUploaded = new System.Windows.Forms.ColumnHeader();
			this.colRatio = new System.Windows.Forms.ColumnHeader();
			this.colRemaining = new System.Windows.Forms.ColumnHeader();
			this.colTracker = new System.Windows.Forms.ColumnHeader();
			this.colTrackerState = new System.Windows.Forms.ColumnHeader();
			this.colTrackerUpdate = new System.Windows.Forms.ColumnHeader();
			this.colTrackerDownloaded = new System.Windows.Forms.ColumnHeader();
			this.colPeerId = new System.Windows.Forms.ColumnHeader();
			this.colClientApp = new System.Windows.Forms.ColumnHeader();
			this.colPeer = new System.Windows.Forms.ColumnHeader();
			this.colPeerDownload = new System.Windows.Forms.ColumnHeader();
			this.colPeerUpload = new System.Windows.Forms.ColumnHeader();
			this.colPeerDownSpeed = new System.Windows.Forms.ColumnHeader();
			this.colPeerUpSpeed = new System.Windows.Forms.ColumnHeader();
			this.colIsSeeder = new System.Windows.Forms.ColumnHeader();
			this.colEncryption = new System.Windows.Forms.ColumnHeader();
			this.colIsChoking = new System.Windows.Forms.ColumnHeader();
			this.colIsInterested = new System.Windows.Forms.ColumnHeader();
			this.colRequesting = new System.Windows.Forms.ColumnHeader();
			this.colPiecesSent = new System.Windows.Forms.ColumnHeader();
			this.colFastPeer = new System.Windows.Forms.ColumnHeader();
			this.trayMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// torList
			// 
			this.torList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.torList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.colName,
			this.colSize,
			this.colProgressBar,
			this.colStatus,
			this.colRevision,
			this.colSeeds,
			this.colLeeches,
			this.colDownSpeed,
			this.colUpSpeed,
			this.colDownloaded,
			this.colUploaded,
			this.colRatio,
			this.colRemaining});
			this.torList.FullRowSelect = true;
			this.torList.HideSelection = false;
			this.torList.Location = new System.Drawing.Point(12, 12);
			this.torList.MultiSelect = false;
			this.torList.Name = "torList";
			this.torList.Size = new System.Drawing.Size(960, 180);
			this.torList.UseCompatibleStateImageBehavior = false;
			this.torList.View = System.Windows.Forms.View.Details;
			this.torList.SelectedIndexChanged += new System.EventHandler(this.torList_SelectedIndexChanged);
			// 
			// labelStatusUpdate
			// 
			this.labelStatusUpdate.AutoSize = true;
			this.labelStatusUpdate.Location = new System.Drawing.Point(12, 200);
			this.labelStatusUpdate.Name = "labelStatusUpdate";
			this.labelStatusUpdate.Text = "";
			// 
			// labelRevision
			// 
			this.labelRevision.AutoSize = true;
			this.labelRevision.Location = new System.Drawing.Point(12, 220);
			this.labelRevision.Name = "labelRevision";
			this.labelRevision.Text = "";
			// 
			// buttonInstall
			// 
			this.buttonInstall.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonInstall.Location = new System.Drawing.Point(842, 198);
			this.buttonInstall.Name = "buttonInstall";
			this.buttonInstall.Size = new System.Drawing.Size(130, 36);
			this.buttonInstall.Text = "Установить";
			this.buttonInstall.UseVisualStyleBackColor = true;
			this.buttonInstall.Click += new System.EventHandler(this.buttonInstall_Click);
			// 
			// trackerList
			// 
			this.trackerList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.trackerList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.colTracker,
			this.colTrackerState,
			this.colTrackerUpdate,
			this.colTrackerDownloaded});
			this.trackerList.FullRowSelect = true;
			this.trackerList.HideSelection = false;
			this.trackerList.Location = new System.Drawing.Point(12, 242);
			this.trackerList.MultiSelect = false;
			this.trackerList.Name = "trackerList";
			this.trackerList.Size = new System.Drawing.Size(960, 100);
			this.trackerList.UseCompatibleStateImageBehavior = false;
			this.trackerList.View = System.Windows.Forms.View.Details;
			// 
			// listViewPeers
			// 
			this.listViewPeers.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.listViewPeers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.colPeerId,
			this.colClientApp,
			this.colPeer,
			this.colPeerDownload,
			this.colPeerUpload,
			this.colPeerDownSpeed,
			this.colPeerUpSpeed,
			this.colIsSeeder,
			this.colEncryption,
			this.colIsChoking,
			this.colIsInterested,
			this.colRequesting,
			this.colPiecesSent,
			this.colFastPeer});
			this.listViewPeers.FullRowSelect = true;
			this.listViewPeers.HideSelection = false;
			this.listViewPeers.Location = new System.Drawing.Point(12, 350);
			this.listViewPeers.MultiSelect = false;
			this.listViewPeers.Name = "listViewPeers";
			this.listViewPeers.Size = new System.Drawing.Size(960, 140);
			this.listViewPeers.UseCompatibleStateImageBehavior = false;
			this.listViewPeers.View = System.Windows.Forms.View.Details;
			// 
			// richTextBox
			// 
			this.richTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.richTextBox.Location = new System.Drawing.Point(12, 498);
			this.richTextBox.Name = "richTextBox";
			this.richTextBox.ReadOnly = true;
			this.richTextBox.Size = new System.Drawing.Size(960, 50);
			this.richTextBox.Text = "";
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.Location = new System.Drawing.Point(12, 556);
			this.progressBar.Maximum = 1000;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(960, 20);
			// 
			// labelState
			// 
			this.labelState.AutoSize = true;
			this.labelState.Location = new System.Drawing.Point(12, 584);
			this.labelState.Name = "labelState";
			this.labelState.Text = "";
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenuStrip = this.trayMenu;
			this.notifyIcon.Icon = System.Drawing.SystemIcons.Application;
			this.notifyIcon.Text = "Top";
			this.notifyIcon.Visible = true;
			// 
			// trayMenu
			// 
			this.trayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.exitMenuItem});
			this.trayMenu.Name = "trayMenu";
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Name = "exitMenuItem";
			this.exitMenuItem.Text = "Выход";
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// updateTimer
			// 
			this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
			this.colName.Text = "Название";
			this.colName.Width = 160;
			this.colSize.Text = "Размер";
			this.colSize.Width = 70;
			this.colProgressBar.Text = "Прогресс";
			this.colProgressBar.Width = 100;
			this.colStatus.Text = "Статус";
			this.colStatus.Width = 90;
			this.colRevision.Text = "Ревизия";
			this.colRevision.Width = 70;
			this.colSeeds.Text = "Сиды";
			this.colSeeds.Width = 50;
			this.colLeeches.Text = "Личи (доступно)";
			this.colLeeches.Width = 90;
			this.colDownSpeed.Text = "Загрузка";
			this.colDownSpeed.Width = 70;
			this.colUpSpeed.Text = "Отдача";
			this.colUpSpeed.Width = 70;
			this.colDownloaded.Text = "Загружено";
			this.colDownloaded.Width = 70;
			this.colUploaded.Text = "Отдано";
			this.colUploaded.Width = 70;
			this.colRatio.Text = "Рейтинг";
			this.colRatio.Width = 50;
			this.colRemaining.Text = "Осталось";
			this.colRemaining.Width = 60;
			this.colTracker.Text = "Трекер";
			this.colTracker.Width = 400;
			this.colTrackerState.Text = "Состояние";
			this.colTrackerState.Width = 150;
			this.colTrackerUpdate.Text = "Обновление";
			this.colTrackerUpdate.Width = 150;
			this.colTrackerDownloaded.Text = "Загружено";
			this.colTrackerDownloaded.Width = 150;
			this.colPeerId.Text = "ID пира";
			this.colPeerId.Width = 120;
			this.colClientApp.Text = "Клиент";
			this.colClientApp.Width = 70;
			this.colPeer.Text = "Адрес";
			this.colPeer.Width = 110;
			this.colPeerDownload.Text = "Загружено";
			this.colPeerDownload.Width = 65;
			this.colPeerUpload.Text = "Отдано";
			this.colPeerUpload.Width = 65;
			this.colPeerDownSpeed.Text = "Загрузка";
			this.colPeerDownSpeed.Width = 65;
			this.colPeerUpSpeed.Text = "Отдача";
			this.colPeerUpSpeed.Width = 65;
			this.colIsSeeder.Text = "Сид";
			this.colIsSeeder.Width = 40;
			this.colEncryption.Text = "Шифрование";
			this.colEncryption.Width = 50;
			this.colIsChoking.Text = "Блокирует";
			this.colIsChoking.Width = 50;
			this.colIsInterested.Text = "Заинтересован";
			this.colIsInterested.Width = 50;
			this.colRequesting.Text = "Запросы";
			this.colRequesting.Width = 50;
			this.colPiecesSent.Text = "Отправлено";
			this.colPiecesSent.Width = 50;
			this.colFastPeer.Text = "Fast Peer";
			this.colFastPeer.Width = 50;
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(984, 610);
			this.Controls.Add(this.torList);
			this.Controls.Add(this.labelStatusUpdate);
			this.Controls.Add(this.labelRevision);
			this.Controls.Add(this.buttonInstall);
			this.Controls.Add(this.trackerList);
			this.Controls.Add(this.listViewPeers);
			this.Controls.Add(this.richTextBox);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.labelState);
			this.Icon = System.Drawing.SystemIcons.Application;
			this.Name = "Main";
			this.Text = "Top - обновление программ";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
			this.Load += new System.EventHandler(this.Main_Load);
			this.trayMenu.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		public MonoTorrent.GUI.View.Control.ImageListView torList;
		public System.Windows.Forms.ListView trackerList;
		public System.Windows.Forms.ListView listViewPeers;
		public System.Windows.Forms.RichTextBox richTextBox;
		public System.Windows.Forms.ProgressBar progressBar;
		public System.Windows.Forms.Label labelState;
		private System.Windows.Forms.Label labelStatusUpdate;
		private System.Windows.Forms.Label labelRevision;
		private System.Windows.Forms.Button buttonInstall;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.ContextMenuStrip trayMenu;
		private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
		internal System.Windows.Forms.Timer updateTimer;
		private System.Windows.Forms.ColumnHeader colName;
		private System.Windows.Forms.ColumnHeader colSize;
		private System.Windows.Forms.ColumnHeader colProgressBar;
		private System.Windows.Forms.ColumnHeader colStatus;
		private System.Windows.Forms.ColumnHeader colRevision;
		private System.Windows.Forms.ColumnHeader colSeeds;
		private System.Windows.Forms.ColumnHeader colLeeches;
		private System.Windows.Forms.ColumnHeader colDownSpeed;
		private System.Windows.Forms.ColumnHeader colUpSpeed;
		private System.Windows.Forms.ColumnHeader colDownloaded;
		private System.Windows.Forms.ColumnHeader colUploaded;
		private System.Windows.Forms.ColumnHeader colRatio;
		private System.Windows.Forms.ColumnHeader colRemaining;
		private System.Windows.Forms.ColumnHeader colTracker;
		private System.Windows.Forms.ColumnHeader colTrackerState;
		private System.Windows.Forms.ColumnHeader colTrackerUpdate;
		private System.Windows.Forms.ColumnHeader colTrackerDownloaded;
		private System.Windows.Forms.ColumnHeader colPeerId;
		private System.Windows.Forms.ColumnHeader colClientApp;
		private System.Windows.Forms.ColumnHeader colPeer;
		private System.Windows.Forms.ColumnHeader colPeerDownload;
		private System.Windows.Forms.ColumnHeader colPeerUpload;
		private System.Windows.Forms.ColumnHeader colPeerDownSpeed;
		private System.Windows.Forms.ColumnHeader colPeerUpSpeed;
		private System.Windows.Forms.ColumnHeader colIsSeeder;
		private System.Windows.Forms.ColumnHeader colEncryption;
		private System.Windows.Forms.ColumnHeader colIsChoking;
		private System.Windows.Forms.ColumnHeader colIsInterested;
		private System.Windows.Forms.ColumnHeader colRequesting;
		private System.Windows.Forms.ColumnHeader colPiecesSent;
		private System.Windows.Forms.ColumnHeader colFastPeer;
	}
}
