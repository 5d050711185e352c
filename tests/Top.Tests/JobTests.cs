/*
 * Drives the running program end to end through the shared TopFixture: each J test checks one
 * thing a user does or sees, the R tests check the rules behind those results, and the Z test
 * closes the main window last. The ByName orderer runs them in ordinal name order, and all of them
 * work on the same Core, Main form, config.ini and output folder. Tests that change flags or add
 * rows set the flags back or remove the rows, so the next test finds the app torrent installed and
 * seeding in row 0. Form controls are only read or changed through f.Ui, which runs the code on
 * the form's own thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using MonoTorrent.Client;
using MonoTorrent.Common;
using MonoTorrent.GUI.View.Control;
using Top.Core;
using Xunit;

namespace Top.Tests
{
	/// <summary>
	/// One test a job (J..), then the rules the jobs rest on (R..), exit last (Z..).
	/// </summary>
	[Collection("Top"), TestCaseOrderer("Top.Tests.ByName", "Top.Tests")]
	public class JobTests
	{
		/// <summary>
		/// One fixture instance serves the whole Top collection, so the program's state carries
		/// over from one test to the next.
		/// </summary>
		readonly TopFixture f;

		public JobTests(TopFixture fixture)
		{
			f = fixture;
		}

		/// <summary>
		/// First row of the torrent list, read on the UI thread; the app torrent keeps index 0 and
		/// tests remove any rows they add after it.
		/// </summary>
		ListViewItem Row { get { return f.Ui(() => f.Form.torList.Items[0]); } }

		/// <summary>
		/// First line of the file the installer writes for the app torrent, which holds the hash
		/// the program passed to it.
		/// </summary>
		string InstalledHash { get { return File.ReadAllLines(f.Out + "app.txt")[0]; } }

		/// <summary>
		/// Info hash as upper-case hex without separators: bytes 0xAB, 0x01 give "AB-01" from
		/// BitConverter and then "AB01"; J04 and R3 expect the installer to have received this
		/// string.
		/// </summary>
		string InfoHash { get { return BitConverter.ToString(f.Torrent.InfoHash.Hash).Replace("-", ""); } }

		/// <summary>
		/// Blocks until the first manager has finished installing and is seeding, failing once
		/// WaitFor's 60 seconds run out.
		/// </summary>
		void WaitInstalled()
		{
			TopFixture.WaitFor(() => f.Manager != null && f.Manager.installed && !f.Manager.installing && f.Manager.State == TorrentState.Seeding);
			Thread.Sleep(1500);
		}

		[Fact]
		public void J01_Start_ShowsWindowWritesLogReadsConfig_ShortcutSkippedOffWindows()
		{
			Assert.True(f.Ui(() => f.Form.Visible));
			Assert.Contains("Ядро инициализировано", f.Log());
			Assert.DoesNotContain("Ярлык автозагрузки не создан", f.Log());
			Assert.True(Directory.Exists(Const.PATH_OLD_TORRENT));
			Assert.Equal("app.torrent", f.Core.settings.torrents);
			// TimeoutWebRequest=10 in the fixture's config.ini reads back as 10000, so the value
			// is held in milliseconds; MaxConnections is not in that file, so 150 is the default.
			Assert.Equal(10000, f.Core.settings.timeoutWebRequest);
			Assert.Equal(150, f.Core.settings.maxConnections);
		}

		[Fact]
		public void J02_UpdateCheck_KeepsSameUpdaterAndAddsTorrentAndTrackerRows_RestartNotReached()
		{
			TopFixture.WaitFor(() => f.Ui(() => f.Form.torList.Items.Count == 1 && f.Form.trackerList.Items.Count == 1));
			lock (f.Requests)
				Assert.Subset(f.Requests.ToHashSet(), new[] { "Top/Updater.exe", "app.torrent" }.ToHashSet());
			// The served Updater.exe has the same content as the local one, and the local copy
			// must still read "updater v1".
			Assert.Equal("updater v1", File.ReadAllText(Const.PATH_EXEC + "Updater.exe"));
			Assert.True(File.Exists(Const.PATH_OLD_TORRENT + "app.torrent"));
			Assert.Equal("app", Row.SubItems["colName"].Text);
			// The tracker row shows the announce URL that MakeTorrent wrote into the torrent.
			Assert.Equal(f.Url + "announce", f.Ui(() => f.Form.trackerList.Items[0].Text));
		}

		[Fact]
		public void J03_LiveDisplay_ShowsProgressAndSeedingStatus()
		{
			TopFixture.WaitFor(() => f.Ui(() => f.Form.progressBar.Value == 1000 && f.Form.labelState.Text == "Раздача"));
			Assert.Equal("Раздача", Row.SubItems["colStatus"].Text);
			// The files on disk under PATH_DATA, at their paths inside the torrent, must add up to
			// the torrent size, 40000 + 70000 = 110000 bytes for the fixture's two files.
			Assert.Equal(f.Torrent.Size, f.Torrent.Files.Sum(t => new FileInfo(Const.PATH_DATA + t.Path).Length));
		}

		[Fact]
		public void J04_AutoInstall_RunsInstallerAfterDownloadAndMarksRowInstalled()
		{
			WaitInstalled();
			Assert.Equal(InfoHash, InstalledHash);
			Assert.True(f.Torrent.Files.All(t => File.Exists(f.Out + t.Path)));
			// ToArgb is masked to its low 24 bits so only red, green and blue are compared;
			// 0x7BA05B is the colour R2 expects for an installed row.
			Assert.Equal(0x7BA05B, Row.BackColor.ToArgb() & 0xFFFFFF);
			// Read from revision.txt, which the fixture fills with "r42" at the RevisionPath of
			// the app.torrent section.
			Assert.Equal("r42", Row.SubItems["colRevision"].Text);
		}

		[Fact]
		public void J05_UserInstall_RunsInstallerAgain()
		{
			WaitInstalled();
			// Removing the installer's output file lets the test see the next install write it
			// again.
			File.Delete(f.Out + "app.txt");
			TopFixture.WaitFor(() =>
			{
				if (!File.Exists(f.Out + "app.txt"))
				{
					f.Core.install(f.Ui(() => f.Core.GetSelectedTorrent()), true);
					Thread.Sleep(3000);
				}
				return File.Exists(f.Out + "app.txt");
			});
			Assert.Equal(InfoHash, InstalledHash);
		}

		[Fact]
		public void J06_StatusAndRevision_OfSelectedUpdate()
		{
			WaitInstalled();
			var texts = f.Ui(() =>
			{
				TorrentManager man = f.Core.GetSelectedTorrent();
				// Each flag combination is set on the UI thread and read back through
				// GetStatusUpdate; installed is set true again at the end so later tests find the
				// manager installed.
				man.installed = true;
				string installed = f.Core.GetStatusUpdate();
				man.installed = false;
				man.needInstall = true;
				string needs = f.Core.GetStatusUpdate();
				man.needInstall = false;
				string loaded = f.Core.GetStatusUpdate();
				man.installed = true;
				return new[] { installed, needs, loaded };
			});
			// App is the Title of the app.torrent section; 100.0 is formatted with the current
			// culture, as "100.00" or "100,00", so the expected text uses the same decimal
			// separator as the program.
			Assert.Equal(new[] { "Обновление \"App\" установлено", "\"App\" требует установки", "Обновление \"App\" загружено " + string.Format("{0:0.00}", 100.0) + "%" }, texts);
			Assert.Equal("r42", f.Ui(() => f.Core.GetRevisionUpdate()));
			// With revision.txt moved away the revision text becomes the missing-file message; the
			// file is moved back so later tests still read r42.
			File.Move(f.Out + "revision.txt", f.Out + "revision.bak");
			Assert.Equal("Файл ревизии отсутствует", f.Ui(() => f.Core.GetRevisionUpdate()));
			File.Move(f.Out + "revision.bak", f.Out + "revision.txt");
		}

		[Fact]
		public void J07_Reload_TimerTicksUnloadsAndLoadsAgainWithoutReinstall()
		{
			WaitInstalled();
			TorrentManager old = f.Manager;
			DateTime installedAt = File.GetLastWriteTimeUtc(f.Out + "app.txt");
			DateTime start = DateTime.Now;
			// The reload timer runs only here; with IntervalUpdate=3 in config.ini a new manager
			// must not appear sooner than 3 seconds after the start, which the assertion below
			// checks.
			f.Ui(() => { f.Form.updateTimer.Start(); return true; });
			TopFixture.WaitFor(() => f.Manager != null && f.Manager != old);
			f.Ui(() => { f.Form.updateTimer.Stop(); return true; });
			Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(3));
			Assert.False(old.Engine.IsRunning);
			string log = f.Log();
			// Only the log written since the last LoadTorrent() entry is searched, so a "no unload
			// needed" message from startup does not count against the reload.
			Assert.DoesNotContain("Выгрузка обновлений не требуется", log.Substring(log.LastIndexOf("LoadTorrent()")));
			WaitInstalled();
			Assert.Equal(1, f.Ui(() => f.Form.torList.Items.Count));
			// An unchanged write time of app.txt shows the installer did not run again after the
			// reload.
			Assert.Equal(installedAt, File.GetLastWriteTimeUtc(f.Out + "app.txt"));
		}

		[Fact]
		public void J09_Settings_SettersAndUpdateWriteKeysLoadUsesDefaults()
		{
			// config.ini is deleted and restored in finally, so the settings under test start from
			// defaults and later tests get the fixture's file back.
			string ini = Const.PATH_DATA + "config.ini", saved = File.ReadAllText(ini);
			try
			{
				File.Delete(ini);
				var s = new Settings();
				Assert.Equal(150, s.maxConnections);
				// Constructing Settings with no file writes the defaults out, ListenPort 5128
				// among them.
				Assert.Contains("ListenPort=5128", File.ReadAllText(ini));
				s.uploadSlots = 3;
				// A setter writes its key to config.ini at once, without updateSettings.
				Assert.Contains("UploadSlots=3", File.ReadAllText(ini));
				s.urlTorrentTracker = "http://127.0.0.1:1/";
				s.defaultPeer = "127.0.0.1:2";
				s.updateSettings();
				var t = new Settings();
				// A second Settings reads back what the setter and updateSettings saved;
				// intervalUpdate keeps its default of 2160000 ms, which is 2160 seconds.
				Assert.Equal(new object[] { "http://127.0.0.1:1/", "127.0.0.1:2", 3, 2160000 }, new object[] { t.urlTorrentTracker, t.defaultPeer, t.uploadSlots, t.intervalUpdate });
			}
			finally
			{
				File.WriteAllText(ini, saved);
			}
		}

		[Fact]
		public void J10_Log_WritesElementPerTypeWithTimestamp()
		{
			Log.d("debug-j10");
			Log.w("warning-j10");
			// Each Log call adds an element named after its type with a timestamp attribute, so
			// the warning is last and the debug entry just before it.
			XElement last = XDocument.Parse(f.Log()).Root.Elements().Last();
			Assert.Equal("Warning", last.Name.LocalName);
			Assert.Equal("warning-j10", last.Value);
			Assert.NotNull(last.Attribute("timestamp"));
			Assert.Equal("Debug", ((XElement)last.PreviousNode).Name.LocalName);
		}

		[Fact]
		public void J11_Controls_DrawTorrentProgressAndBlockStates()
		{
			using (var bmp = new Bitmap(200, 20))
			using (var g = Graphics.FromImage(bmp))
			{
				// The bar for the seeded app manager is drawn into a 200x20 bitmap; the pixel near
				// its left end must be clearly blue, with B more than 50 above R.
				new TorrentProgressBar(f.Manager).Draw(g, new Rectangle(0, 0, 200, 20));
				Color done = bmp.GetPixel(3, 10);
				Assert.True(done.B > done.R + 50);
			}
			BlockEventArgs block = null;
			string dir = Path.Combine(f.Root, "blocks") + Path.DirectorySeparatorChar;
			// A second manager of the same torrent with an empty folder under Root, on its own
			// engine with a free port, is started only to obtain a real BlockEventArgs.
			var man = new TorrentManager(Torrent.Load(Const.PATH_OLD_TORRENT + "app.torrent"), dir, new TorrentSettings());
			// The ?? keeps the first block event; later events do not replace it.
			man.PieceManager.BlockRequested += (s, e) => block = block ?? e;
			var engine = new ClientEngine(new EngineSettings { ListenPort = TopFixture.FreePort() }, "");
			engine.Register(man);
			engine.StartAll();
			try
			{
				TopFixture.WaitFor(() => block != null);
			}
			finally
			{
				// The engine is stopped and disposed in finally, also when the wait for a block
				// times out.
				engine.StopAll();
				engine.Dispose();
			}
			using (var bmp = new Bitmap(160, 20))
			using (var g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.White);
				new BlockProgressBar(block).Draw(g, new Rectangle(0, 0, 160, 20));
				Color first = bmp.GetPixel(2, 10);
				// Drawn over a white background, the first pixel must have taken some colour from
				// the block's state.
				Assert.NotEqual(Color.White.ToArgb(), first.ToArgb());
			}
		}

		[Fact]
		public void J12_MemoryGuard_BelowLimitKeepsFilesAndProcess_RestartNotReached()
		{
			// UpdateStatsInfo runs on the UI thread; with memory use below the limit the first
			// data file must still exist afterwards.
			f.Ui(() => { f.Core.UpdateStatsInfo(); return 0; });
			Assert.True(File.Exists(Const.PATH_DATA + f.Torrent.Files[0].Path));
		}

		[Fact]
		public void J13_Notify_LogsAndShowsBalloon()
		{
			// Notify.e gets one text to show and one to log; only the logged one may reach
			// Top.xml.
			f.Ui(() => { Notify.w("notice-j13", true); Notify.e("shown-j13", "logged-j13", false); return 0; });
			string log = f.Log();
			Assert.Contains("<Warning timestamp", log);
			Assert.Contains("notice-j13", log);
			Assert.Contains("logged-j13", log);
			Assert.DoesNotContain("shown-j13", log);
		}

		/// <summary>
		/// A torrent nobody seeds: its manager stays Downloading once started.
		/// </summary>
		TorrentManager Unseeded()
		{
			// Both calls write the same other.torrent with one 20000-byte file of zeros; nothing
			// seeds it, and each call gets its own manager over the folder other.
			string path = Path.Combine(f.Root, "other.torrent");
			File.WriteAllBytes(path, f.MakeTorrent("other", new[] { new[] { "c.bin" } }, new System.Collections.Generic.List<byte[]> { new byte[20000] }));
			return new TorrentManager(Torrent.Load(path), Path.Combine(f.Root, "other") + Path.DirectorySeparatorChar, new TorrentSettings());
		}

		[Fact]
		public void R1_OverallStatus_MostCommonStateUnlessOneIsDownloading()
		{
			WaitInstalled();
			TorrentManager a = Unseeded(), b = Unseeded();
			var engine = new ClientEngine(new EngineSettings { ListenPort = TopFixture.FreePort() }, "");
			try
			{
				// a and b are added but not started while the app torrent seeds: two stopped
				// against one seeding, so the overall state is Остановлено.
				Assert.Equal("Остановлено", f.Ui(() => { f.Core.Add(a); f.Core.Add(b); f.Core.UpdateStatsInfo(); return f.Form.labelState.Text; }));
				engine.Register(b);
				engine.StartAll();
				TopFixture.WaitFor(() => b.State == TorrentState.Downloading);
				// After b starts the counts are one stopped, one seeding and one downloading, and
				// the downloading manager decides the label.
				Assert.Equal("Скачивание", f.Ui(() => { f.Core.UpdateStatsInfo(); return f.Form.labelState.Text; }));
			}
			finally
			{
				engine.StopAll();
				engine.Dispose();
				// The rows of a and b are removed highest index first, so index 1 still names the
				// right row after index 2 is gone.
				f.Ui(() => { f.Form.torList.Items.RemoveAt(2); f.Form.torList.Items.RemoveAt(1); return 0; });
			}
		}

		[Fact]
		public void R2_RowColour_FollowsCompletionAndInstallFlags()
		{
			WaitInstalled();
			// Expected colours in order: needs install 0xF0DC82, neither flag 0x0095B6, installed
			// 0x7BA05B, and an unfinished torrent white; the first three expect a zero alpha byte
			// from ToArgb.
			var colours = f.Ui(() =>
			{
				TorrentManager man = f.Manager;
				int[] c = new int[4];
				man.installed = false;
				man.needInstall = true;
				f.Core.UpdateTor(man);
				c[0] = Row.BackColor.ToArgb();
				man.needInstall = false;
				f.Core.UpdateTor(man);
				c[1] = Row.BackColor.ToArgb();
				man.installed = true;
				f.Core.UpdateTor(man);
				c[2] = Row.BackColor.ToArgb();
				TorrentManager other = Unseeded();
				f.Core.Add(other);
				f.Core.UpdateTor(other);
				c[3] = f.Form.torList.Items[1].BackColor.ToArgb();
				f.Form.torList.Items.RemoveAt(1);
				return c;
			});
			Assert.Equal(new[] { 0xF0DC82, 0x0095B6, 0x7BA05B, Color.White.ToArgb() }, colours);
		}

		[Fact]
		public void R3_InstallDecision_SameHashSkipsInstallerOtherHashRunsIt()
		{
			WaitInstalled();
			TorrentManager man = f.Manager;
			string copied = f.Out + f.Torrent.Files[0].Path;
			File.Delete(copied);
			// Clearing hashed and hash makes Install work out the hash again; app.txt still holds
			// the same hash, so the installer is skipped and the deleted copy stays missing.
			man.hashed = false;
			man.hash = "";
			f.Core.Install(man, false);
			Assert.False(File.Exists(copied));
			WaitInstalled();
			// With OLD as the stored hash the two differ, so the installer runs, copies the file
			// back and writes the info hash.
			File.WriteAllText(f.Out + "app.txt", "OLD" + Environment.NewLine);
			man.hashed = false;
			f.Core.Install(man, false);
			Assert.True(File.Exists(copied));
			Assert.Equal(InfoHash, InstalledHash);
		}

		/// <summary>
		/// Ordinal order puts Z after every J and R name, so the window is closed only after the
		/// rest of JobTests has run.
		/// </summary>
		[Fact]
		public void Z_J08_Exit_StopsEnginesAndClosesLog()
		{
			WaitInstalled();
			ClientEngine engine = f.Manager.Engine;
			f.Ui(() => { f.Form.Close(); return 0; });
			Assert.True(f.Core.exit);
			Assert.False(engine.IsRunning);
			Assert.Equal("Ядро завершено", XDocument.Parse(f.Log()).Root.Elements().Last().Value);
		}
	}
}
