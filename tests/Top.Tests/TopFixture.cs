/*
 * Builds one running copy of the program for the Top collection: a temporary folder tree, an
 * HttpListener on a free loopback port serving the update files and answering tracker announces,
 * and a seeding engine holding the data of a two-file torrent. It then clears old data and the log
 * from PATH_DATA, writes config.ini and revision.txt, and starts Core and the Main form on an STA
 * background thread, stopping the reload timer once it runs. Tests touch the form only through Ui,
 * poll with WaitFor and read the log through Log; Dispose stops the seeder and the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MonoTorrent.Client;
using MonoTorrent.Common;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Top.Tests
{
	/// <summary>
	/// Program as a user runs it: config.ini beside Top.exe, an update server and tracker on
	/// 127.0.0.1 (HttpListener), a second engine seeding a two-file torrent on 127.0.0.1 (the
	/// default peer), the real Core and Main form on their own UI thread.
	/// </summary>
	public sealed class TopFixture : IDisposable
	{
		/// <summary>
		/// A fresh folder under the temp path for each fixture, holding the served files, the
		/// seeder's data, the installer's output and the other test torrents.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), "top-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Ends with a separator because OutputPath and the tests join names to it by plain
		/// concatenation.
		/// </summary>
		public string Out { get { return Path.Combine(Root, "out") + Path.DirectorySeparatorChar; } }
		public string Url;
		/// <summary>
		/// Paths requested from the listener, without the leading slash; filled on the Serve
		/// thread, so readers lock it.
		/// </summary>
		public readonly List<string> Requests = new List<string>();
		public Torrent Torrent;
		internal Core.Core Core;
		internal Main Form;
		readonly HttpListener http = new HttpListener();
		readonly ClientEngine seeder;
		readonly int seedPort = FreePort();

		public TopFixture()
		{
			string serve = Path.Combine(Root, "serve"), seed = Path.Combine(Root, "seed");
			Directory.CreateDirectory(Path.Combine(serve, "Top"));
			Directory.CreateDirectory(Out);
			// HttpListener prefixes must end with a slash; the same Url is the update server,
			// tracker and reserve tracker in config.ini.
			Url = "http://127.0.0.1:" + FreePort() + "/";
			http.Prefixes.Add(Url);
			http.Start();
			new Thread(() => Serve(serve)) { IsBackground = true }.Start();

			// A fixed seed gives the same file contents, and so the same info hash, on every run.
			var rnd = new Random(1);
			var files = new[] { new[] { "a.txt" }, new[] { "sub", "b.bin" } };
			var data = new List<byte[]> { new byte[40000], new byte[70000] };
			data.ForEach(rnd.NextBytes);
			File.WriteAllBytes(Path.Combine(serve, "app.torrent"), MakeTorrent("app", files, data));
			File.WriteAllText(Path.Combine(serve, "Top", "Updater.exe"), "updater v1");
			// The local Updater.exe matches the served one, which J02 expects to stay unchanged.
			File.WriteAllText(Const.PATH_EXEC + "Updater.exe", "updater v1");

			Torrent = Torrent.Load(Path.Combine(serve, "app.torrent"));
			for (int i = 0; i < files.Length; i++)
			{
				// The files go under seed/app, the torrent's name inside the save path given to
				// the seeder.
				string path = Path.Combine(seed, "app", Path.Combine(files[i]));
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(path, data[i]);
			}
			seeder = new ClientEngine(new EngineSettings { ListenPort = seedPort }, "");
			seeder.Register(new TorrentManager(Torrent, seed + Path.DirectorySeparatorChar, new TorrentSettings()));
			seeder.StartAll();

			// Data and the log from an earlier run are removed so the program downloads and logs
			// from scratch.
			foreach (string old in new[] { "app", "torrents" })
				if (Directory.Exists(Const.PATH_DATA + old))
					Directory.Delete(Const.PATH_DATA + old, true);
			File.Delete(Const.PATH_DATA + "Top.xml");
			// Intervals are given in seconds; DefaultPeer points at the seeder, and the
			// app.torrent section sets the title, the installer's output folder and the revision
			// file.
			File.WriteAllText(Const.PATH_DATA + "config.ini", string.Join(Environment.NewLine,
				"[Connections]", "ListenPort=" + FreePort(), "[Intervals]", "IntervalUpdate=3", "IntervalWaitInstaller=60", "TimeoutWebRequest=10",
				"[URL]", "Tracker=" + Url, "ReserveTracker=" + Url, "Torrents=app.torrent", "DefaultPeer=127.0.0.1:" + seedPort,
				"[app.torrent]", "Title=App", "OutputPath=" + Out, "RevisionPath=" + Out + "revision.txt"));
			File.WriteAllText(Out + "revision.txt", "r42");

			Core = new Core.Core();
			// Form is assigned on the UI thread; the wait below checks it, its handle and the
			// running update timer before the first Ui call.
			var ui = new Thread(() => { Form = new Main(Core); Application.Run(Form); });
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			WaitFor(() => Form != null && Form.IsHandleCreated && Ui(() => Form.updateTimer.Enabled));
			// the reload timer runs in J07 only
			Ui(() => { Form.updateTimer.Stop(); return true; });
		}

		public T Ui<T>(Func<T> f)
		{
			// Invoke runs f on the form's thread and blocks until it returns; the result comes
			// back as object and is cast to T here.
			return (T)Form.Invoke(f);
		}

		public TorrentManager Manager { get { return Core.torrentManager[0]; } }

		public string Log()
		{
			// Tries up to 21 reads 50 ms apart: IO and XML errors of the first 20 are swallowed,
			// the 21st reaches the caller; the parse only checks the text is complete XML.
			for (int i = 0; ; i++)
				try
				{
					// a read while Log saves the file can see it cut short
					string log = File.ReadAllText(Const.PATH_DATA + "Top.xml");
					System.Xml.Linq.XDocument.Parse(log);
					return log;
				}
				catch (Exception ex) when ((ex is IOException || ex is System.Xml.XmlException) && i < 20) { Thread.Sleep(50); }
		}

		public static void WaitFor(Func<bool> done, int seconds = 60)
		{
			// Polls every 100 ms and fails the test with "timed out" once the deadline passes;
			// seconds defaults to 60.
			var until = DateTime.Now.AddSeconds(seconds);
			while (!done())
			{
				Assert.True(DateTime.Now < until, "timed out");
				Thread.Sleep(100);
			}
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free loopback port, which is read and released for the
			// caller to bind.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		void Serve(string folder)
		{
			while (http.IsListening)
			{
				HttpListenerContext c;
				// GetContext throws once Dispose stops the listener, which ends this thread.
				try { c = http.GetContext(); } catch (Exception) { return; }
				string path = c.Request.Url.AbsolutePath.TrimStart('/');
				lock (Requests) Requests.Add(path);
				byte[] body = null;
				// Every announce gets interval 60 and one compact peer, the seeder: four address
				// bytes and the port big-endian, so port 51413 becomes 0xC8 0xD5.
				if (path == "announce")
					body = Bencode(new SortedDictionary<string, object>(StringComparer.Ordinal) {
						{ "interval", 60L }, { "peers", new byte[] { 127, 0, 0, 1, (byte)(seedPort >> 8), (byte)seedPort } } });
				else if (File.Exists(Path.Combine(folder, path)))
					body = File.ReadAllBytes(Path.Combine(folder, path));
				// Unknown paths get 404; HEAD requests get the status without a body.
				c.Response.StatusCode = body == null ? 404 : 200;
				if (body != null && c.Request.HttpMethod != "HEAD")
					c.Response.OutputStream.Write(body, 0, body.Length);
				c.Response.Close();
			}
		}

		public byte[] MakeTorrent(string name, string[][] paths, List<byte[]> data)
		{
			// Pieces are SHA-1 hashes of 16384-byte slices of all files joined in order; the app's
			// 110000 bytes give 7 pieces, the last of 11696 bytes, so 140 bytes of hashes.
			const int pieceLength = 16384;
			byte[] all = data.SelectMany(d => d).ToArray();
			var pieces = new MemoryStream();
			using (var sha = SHA1.Create())
				for (int i = 0; i < all.Length; i += pieceLength)
					pieces.Write(sha.ComputeHash(all, i, Math.Min(pieceLength, all.Length - i)), 0, 20);
			// Each file entry gets its length and its path as a list of name parts, matched to
			// data by position.
			var files = paths.Select((p, i) => (object)new SortedDictionary<string, object>(StringComparer.Ordinal) {
				{ "length", (long)data[i].Length }, { "path", p.Cast<object>().ToList() } }).ToList();
			// Keys are sorted ordinally as bencode dictionaries need; the exact bytes of the info
			// dictionary fix the info hash the tests compare.
			return Bencode(new SortedDictionary<string, object>(StringComparer.Ordinal) {
				{ "announce", Url + "announce" },
				{ "info", new SortedDictionary<string, object>(StringComparer.Ordinal) {
					{ "files", files }, { "name", name }, { "piece length", (long)pieceLength }, { "pieces", pieces.ToArray() } } } });
		}

		static byte[] Bencode(object o)
		{
			var s = new MemoryStream();
			// w writes text as UTF-8; enc calls itself for nested values, so it is declared first
			// and assigned after.
			Action<string> w = t => { byte[] b = Encoding.UTF8.GetBytes(t); s.Write(b, 0, b.Length); };
			Action<object> enc = null;
			enc = x =>
			{
				switch (x)
				{
					// A long becomes i<n>e, so 60 gives i60e; a string is written as its UTF-8
					// bytes with the byte count in front, so spam gives 4:spam; any other type
					// writes nothing.
					case long n: w("i" + n + "e"); break;
					case string t: enc(Encoding.UTF8.GetBytes(t)); break;
					case byte[] b: w(b.Length + ":"); s.Write(b, 0, b.Length); break;
					// Dictionaries are written in the SortedDictionary's own key order.
					case SortedDictionary<string, object> d: w("d"); foreach (var kv in d) { enc(kv.Key); enc(kv.Value); } w("e"); break;
					case List<object> l: w("l"); l.ForEach(enc); w("e"); break;
				}
			};
			enc(o);
			return s.ToArray();
		}

		public void Dispose()
		{
			// Stopping the listener also ends the Serve thread.
			seeder.StopAll();
			seeder.Dispose();
			http.Stop();
		}
	}

	/// <summary>
	/// Ties the name Top to one TopFixture shared by every class in that collection.
	/// </summary>
	[CollectionDefinition("Top")]
	public class TopCollection : ICollectionFixture<TopFixture> { }

	/// <summary>
	/// Runs a class's tests in the order of their names: the jobs follow one another like a user's session.
	/// </summary>
	public class ByName : ITestCaseOrderer
	{
		public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
		{
			// Ordinal order, so J09 comes before J10 and Z_J08 after every J and R name.
			return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
		}
	}
}
