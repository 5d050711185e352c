// Заглушка (stand-in) библиотеки MonoTorrent для клиента Top: HTTP-трекеры (BEP 3, компактные
// списки пиров BEP 23), ярусы announce-list (BEP 12). UDP-трекеры не поддерживаются.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MonoTorrent.Common;

namespace MonoTorrent.Client.Tracker
{
	public enum TrackerState { Unknown, Announcing, Ok, Offline, InvalidResponse }

	public class Tracker
	{
		internal Tracker(Uri uri) { Uri = uri; Status = TrackerState.Unknown; UpdateInterval = TimeSpan.FromMinutes(30); FailureMessage = WarningMessage = ""; }
		public Uri Uri { get; }
		public TrackerState Status { get; private set; }
		public TimeSpan UpdateInterval { get; private set; }
		// Сколько байт данных было сообщено трекеру при последнем удачном анонсе
		public long Downloaded { get; internal set; }
		public string FailureMessage { get; private set; }
		public string WarningMessage { get; private set; }

		// Один анонс; возвращает пиров или null при ошибке (текст ошибки — в FailureMessage)
		internal List<Peer> Announce(string query, int timeout)
		{
			Status = TrackerState.Announcing;
			try
			{
				// Any URI that is not http or https, udp included, ends here with this message and
				// Status Offline, whereas MonoTorrent itself also announces to UDP trackers.
				if (Uri.Scheme != Uri.UriSchemeHttp && Uri.Scheme != Uri.UriSchemeHttps) throw new NotSupportedException("Поддерживаются только HTTP-трекеры");
				string url = Uri.AbsoluteUri;
				var req = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + query);
				req.Timeout = req.ReadWriteTimeout = timeout;
				req.UserAgent = "Top/MonoTorrent-stub";
				var ms = new MemoryStream();
				using (var resp = req.GetResponse()) using (var s = resp.GetResponseStream()) s.CopyTo(ms);
				var d = BDecoder.Decode(ms.ToArray()) as Dictionary<string, object>;
				if (d == null) throw new FormatException("Ответ трекера не словарь bencode");
				object v;
				WarningMessage = d.TryGetValue("warning message", out v) ? BDecoder.Str(v) : "";
				if (d.TryGetValue("failure reason", out v))
				{
					FailureMessage = BDecoder.Str(v);
					Status = TrackerState.InvalidResponse;
					return null;
				}
				if (d.TryGetValue("interval", out v)) UpdateInterval = TimeSpan.FromSeconds(Math.Max(10, (long)v));
				var peers = new List<Peer>();
				if (d.TryGetValue("peers", out v))
				{
					var b = v as byte[];
					if (b != null)
						for (int i = 0; i + 6 <= b.Length; i += 6)
							peers.Add(new Peer("", new Uri("tcp://" + b[i] + "." + b[i + 1] + "." + b[i + 2] + "." + b[i + 3] + ":" + (b[i + 4] << 8 | b[i + 5])), 0));
					else
						foreach (var o in (List<object>)v)
						{
							var pd = (Dictionary<string, object>)o;
							string ip = BDecoder.Str(pd["ip"]);
							if (ip.Contains(":")) ip = "[" + ip + "]";
							peers.Add(new Peer("", new Uri("tcp://" + ip + ":" + (long)pd["port"]), 0));
						}
				}
				FailureMessage = "";
				Status = TrackerState.Ok;
				return peers;
			}
			catch (Exception ex)
			{
				FailureMessage = ex.Message;
				Status = ex is WebException || ex is IOException || ex is NotSupportedException ? TrackerState.Offline : TrackerState.InvalidResponse;
				return null;
			}
		}
	}

	public class TrackerTier
	{
		internal readonly List<Tracker> trackers = new List<Tracker>();
		public List<Tracker> GetTrackers() { lock (trackers) return new List<Tracker>(trackers); }
	}

	// Анонсы торрента: started при запуске, затем по интервалу трекера, completed, stopped
	public class TrackerManager
	{
		readonly TorrentManager m;
		readonly AutoResetEvent wake = new AutoResetEvent(false);
		int gen;
		bool running, announced;
		string pending;

		internal TrackerManager(TorrentManager manager)
		{
			m = manager;
			foreach (var urls in manager.Torrent.AnnounceUrls)
			{
				var tier = new TrackerTier();
				foreach (string s in urls)
				{
					Uri u;
					if (Uri.TryCreate(s.Trim(), UriKind.Absolute, out u)) tier.trackers.Add(new Tracker(u));
				}
				if (tier.trackers.Count > 0) TrackerTiers.Add(tier);
			}
			CurrentTracker = TrackerTiers.FirstOrDefault()?.trackers[0];
		}

		public List<TrackerTier> TrackerTiers { get; } = new List<TrackerTier>();
		// Последний ответивший трекер (или первый, если не ответил ни один); null — трекеров нет
		public Tracker CurrentTracker { get; private set; }

		internal void Start()
		{
			int g;
			lock (this) { running = true; pending = "started"; g = ++gen; }
			if (CurrentTracker != null) new Thread(() => Loop(g)) { IsBackground = true, Name = "tracker" }.Start();
		}

		internal void Stop()
		{
			lock (this)
			{
				if (!running) return;
				running = false; gen++;
				if (!announced) return;
				announced = false;
			}
			wake.Set();
			new Thread(() => AnnounceAll("stopped", 5000)) { IsBackground = true }.Start();
		}

		internal void Completed()
		{
			lock (this) pending = "completed";
			wake.Set();
		}

		void Loop(int g)
		{
			while (true)
			{
				string ev;
				lock (this) { if (g != gen) return; ev = pending; pending = null; }
				bool ok = AnnounceAll(ev, 15000);
				lock (this)
				{
					if (ok) announced = true;
					else if (ev == "started" && pending == null) pending = ev;
				}
				wake.WaitOne(ok ? CurrentTracker.UpdateInterval : TimeSpan.FromSeconds(30));
			}
		}

		// Ярусы по порядку; в ярусе — до первого ответившего, он переносится в начало (BEP 12)
		bool AnnounceAll(string ev, int timeout)
		{
			string q = m.AnnounceQuery(ev);
			foreach (var tier in TrackerTiers)
				foreach (var t in tier.GetTrackers())
				{
					var peers = t.Announce(q, timeout);
					if (peers == null) continue;
					t.Downloaded = m.Monitor.DataBytesDownloaded;
					CurrentTracker = t;
					lock (tier.trackers) { tier.trackers.Remove(t); tier.trackers.Insert(0, t); }
					if (ev != "stopped") m.AddPeers(peers);
					return true;
				}
			CurrentTracker = TrackerTiers[0].GetTrackers()[0];
			return false;
		}
	}
}
