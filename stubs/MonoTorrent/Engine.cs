// Заглушка (stand-in) библиотеки MonoTorrent для клиента Top: движок, менеджер торрента, куски.
// ВНИМАНИЕ: ограничения скорости (Global/MaxDownloadSpeed, MaxUploadSpeed), слоты отдачи (UploadSlots)
// и MinimumTimeBetweenReviews только хранятся и НЕ применяются: заинтересованный пир сразу
// раскрывается (unchoke). Соединений не больше меньшего из MaxConnections и GlobalMaxConnections.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MonoTorrent.Common;
using MonoTorrent.Client.Tracker;

namespace MonoTorrent.Client
{
	public class EngineSettings { public int GlobalMaxConnections = 150, GlobalMaxDownloadSpeed, GlobalMaxUploadSpeed, ListenPort = 52138; }

	public class TorrentSettings { public int MaxConnections = 60, MaxDownloadSpeed, MaxUploadSpeed, UploadSlots = 4, MinimumTimeBetweenReviews = 30; }

	public class StatsUpdateEventArgs : EventArgs { }

	public class TorrentStateChangedEventArgs : EventArgs
	{
		internal TorrentStateChangedEventArgs(TorrentState o, TorrentState n) { OldState = o; NewState = n; }
		public TorrentState OldState { get; }
		public TorrentState NewState { get; }
	}

	public class PeerConnectionEventArgs : EventArgs
	{
		internal PeerConnectionEventArgs(PeerId id) { PeerID = id; }
		public PeerId PeerID { get; }
	}

	public class PieceHashedEventArgs : EventArgs
	{
		internal PieceHashedEventArgs(int i, bool ok) { PieceIndex = i; HashPassed = ok; }
		public int PieceIndex { get; }
		public bool HashPassed { get; }
	}

	public class BlockEventArgs : EventArgs
	{
		internal BlockEventArgs(Block b, PeerId id) { Block = b; ID = id; }
		public Piece Piece => Block.Piece;
		public Block Block { get; }
		public PeerId ID { get; }
	}

	// Блок 16 КиБ куска
	public class Block
	{
		internal Block(Piece p, int o, int n) { Piece = p; Offset = o; Length = n; }
		internal readonly Piece Piece;
		internal readonly int Offset, Length;
		internal PeerId By;
		public bool Requested { get; internal set; }
		public bool Received { get; internal set; }
		public bool Written { get; internal set; }
	}

	// Скачиваемый кусок
	public class Piece
	{
		internal readonly Block[] Blocks;
		internal byte[] Data;

		internal Piece(int index, int n)
		{
			Index = index;
			Data = new byte[n];
			Blocks = new Block[(n + 16383) / 16384];
			for (int i = 0; i < Blocks.Length; i++) Blocks[i] = new Block(this, i * 16384, Math.Min(16384, n - i * 16384));
		}
		public int Index { get; }
		public int BlockCount => Blocks.Length;
		public Block this[int i] => Blocks[i];
		public bool AllBlocksReceived => Blocks.All(b => b.Received);
		public bool AllBlocksWritten => Blocks.All(b => b.Written);
	}

	public class PieceManager
	{
		public event EventHandler<BlockEventArgs> BlockRequested, BlockReceived, BlockRequestCancelled;
		internal void Fire(int kind, BlockEventArgs e) => TorrentManager.Fire(kind == 0 ? BlockRequested : kind == 1 ? BlockReceived : BlockRequestCancelled, this, e);
	}

	// Подключённые сиды и личи; Available — все известные адреса
	public class PeerCounts { public int Seeds, Leechs, Available; }

	public class ClientEngine : IDisposable
	{
		readonly List<TorrentManager> managers = new List<TorrentManager>();
		Timer timer;
		internal readonly EngineSettings Settings;
		// Свой peer_id у каждого движка: "-TP0100-" и 12 цифр
		internal readonly byte[] PeerIdBytes;

		// Второй аргумент (у Core пустая строка) не используется
		public ClientEngine(EngineSettings settings, string unused)
		{
			Settings = settings ?? new EngineSettings();
			var r = new Random(Guid.NewGuid().GetHashCode());
			PeerIdBytes = Encoding.ASCII.GetBytes("-TP0100-" + string.Concat(Enumerable.Range(0, 12).Select(i => r.Next(10))));
		}

		public bool IsRunning { get; private set; }
		// Раз в секунду, пока движок запущен (из фонового потока)
		public event EventHandler<StatsUpdateEventArgs> StatsUpdate;

		public void Register(TorrentManager m)
		{
			if (m.Engine != null && m.Engine != this) throw new InvalidOperationException("Торрент уже в другом движке");
			m.Engine = this;
			lock (managers) if (!managers.Contains(m)) managers.Add(m);
		}

		TorrentManager[] Switch(bool on)
		{
			lock (managers)
			{
				IsRunning = on;
				if (timer != null) timer.Dispose();
				timer = on ? new Timer(_ => TorrentManager.Fire(StatsUpdate, this, new StatsUpdateEventArgs()), null, 1000, 1000) : null;
				return managers.ToArray();
			}
		}

		public void StartAll() { foreach (var m in Switch(true)) m.Start(); }
		public void StopAll() { foreach (var m in Switch(false)) m.Stop(); }
		public void Dispose() => StopAll();
	}

	public class TorrentManager
	{
		// Собственные поля клиента Top (не из MonoTorrent): их читает и пишет Core
		public bool installed, needInstall, waitInstall, installing, hashed;
		public string hash = "", revision = "";

		internal readonly object sync = new object();
		internal readonly bool[] have;
		internal int haveCount, gen;
		internal readonly Storage store;
		internal readonly TorrentSettings Settings;
		internal readonly List<PeerId> conns = new List<PeerId>();
		readonly Dictionary<string, Peer> known = new Dictionary<string, Peer>();
		readonly Dictionary<int, Piece> active = new Dictionary<int, Piece>();
		readonly Random rnd = new Random();

		public TorrentManager(Torrent torrent, string savePath, TorrentSettings settings)
		{
			Torrent = torrent ?? throw new ArgumentNullException("torrent");
			Settings = settings ?? new TorrentSettings();
			have = new bool[torrent.PieceCount];
			store = new Storage(torrent, savePath ?? "");
			TrackerManager = new TrackerManager(this);
		}

		public Torrent Torrent { get; }
		public ClientEngine Engine { get; internal set; }
		public TorrentState State { get; private set; }
		public ConnectionMonitor Monitor { get; } = new ConnectionMonitor();
		public PieceManager PieceManager { get; } = new PieceManager();
		public TrackerManager TrackerManager { get; }
		public InfoHash GetInfoHash() => Torrent.InfoHash;
		// Готовность в процентах, 0..100
		public double Progress => have.Length == 0 ? 100 : haveCount * 100.0 / have.Length;
		public bool Complete => haveCount == have.Length;
		public PeerCounts Peers
		{
			get { lock (sync) { int s = conns.Count(c => c.seeder); return new PeerCounts { Seeds = s, Leechs = conns.Count - s, Available = known.Count }; } }
		}
		public override string ToString() => Torrent.Name;

		public event EventHandler<TorrentStateChangedEventArgs> TorrentStateChanged;
		public event EventHandler<PeerConnectionEventArgs> PeerConnected, PeerDisconnected;
		public event EventHandler<PieceHashedEventArgs> PieceHashed;

		// Добавляет адрес пира; соединение устанавливается в ближайшую секунду
		public void AddPeers(Peer peer) { AddPeers(new[] { peer }); }

		internal void AddPeers(IEnumerable<Peer> peers)
		{
			lock (sync)
				foreach (var p in peers)
					if (p.ConnectionUri.Port > 0 && !known.ContainsKey(p.ToString())) known[p.ToString()] = p;
		}

		// Обработчик события не должен ронять фоновый поток
		internal static void Fire<T>(EventHandler<T> h, object sender, T e)
		{
			if (h == null) return;
			try { h(sender, e); }
			catch (Exception ex) { Trace.WriteLine("MonoTorrent: обработчик события: " + ex); }
		}

		bool SetState(TorrentState s, int g)
		{
			TorrentState old;
			lock (sync) { if (g != gen) return false; old = State; State = s; }
			if (old != s) Changed(old, s);
			return true;
		}

		void Changed(TorrentState o, TorrentState n) => Fire(TorrentStateChanged, this, new TorrentStateChangedEventArgs(o, n));

		/// <summary>
		/// Start and Stop are internal in this stub, so a torrent can only be started or stopped
		/// through ClientEngine.StartAll and StopAll; MonoTorrent's TorrentManager offers a public
		/// Start and Stop for each torrent.
		/// </summary>
		internal void Start()
		{
			int g;
			lock (sync) { if (State != TorrentState.Stopped) return; g = ++gen; State = TorrentState.Hashing; }
			Changed(TorrentState.Stopped, TorrentState.Hashing);
			new Thread(() => Run(g)) { IsBackground = true, Name = "torrent " + Torrent.Name }.Start();
		}

		internal void Stop()
		{
			int g; TorrentState old; PeerId[] cs;
			lock (sync)
			{
				old = State;
				if (old == TorrentState.Stopped || old == TorrentState.Stopping) return;
				g = ++gen; State = TorrentState.Stopping;
			}
			Changed(old, TorrentState.Stopping);
			Listener.Unregister(this);
			TrackerManager.Stop();
			lock (sync) cs = conns.ToArray();
			foreach (var c in cs) c.Close();
			lock (sync) active.Clear();
			Monitor.Reset();
			SetState(TorrentState.Stopped, g);
		}

		// Проверка имеющихся данных, затем раз в секунду: соединения, keep-alive, запросы
		void Run(int g)
		{
			try
			{
				lock (sync) { Array.Clear(have, 0, have.Length); haveCount = 0; }
				var buf = new byte[Torrent.PieceLength];
				using (var sha = SHA1.Create())
					for (int i = 0; i < have.Length; i++)
					{
						int len = Torrent.PieceSize(i);
						bool ok = store.Read(i * Torrent.PieceLength, buf, 0, len) && sha.ComputeHash(buf, 0, len).SequenceEqual(Torrent.Hashes[i]);
						lock (sync) { if (g != gen) return; if (ok) { have[i] = true; haveCount++; } }
						Fire(PieceHashed, this, new PieceHashedEventArgs(i, ok));
					}
				if (!Complete) store.Prepare();
				if (!SetState(Complete ? TorrentState.Seeding : TorrentState.Downloading, g)) return;
				lock (sync)
				{
					if (g != gen) return;
					Listener.Register(this);
					TrackerManager.Start();
				}
				for (; g == gen; Thread.Sleep(1000)) Tick();
			}
			catch (Exception ex) { Trace.WriteLine("MonoTorrent: " + Torrent.Name + ": " + ex); }
		}

		void Tick()
		{
			var go = new List<Peer>();
			PeerId[] cs;
			lock (sync)
			{
				cs = conns.ToArray();
				int max = new[] { Settings.MaxConnections, Engine.Settings.GlobalMaxConnections }.Where(x => x > 0).DefaultIfEmpty(50).Min();
				int free = max - known.Values.Count(p => p.busy) - conns.Count(c => c.peer == null);
				var now = DateTime.UtcNow;
				foreach (var p in known.Values)
				{
					if (free <= 0) break;
					if (p.busy || p.self || p.next > now || (Complete && p.seeder)) continue;
					p.busy = true; p.next = now.AddSeconds(30); free--;
					go.Add(p);
				}
			}
			Monitor.Tick();
			foreach (var c in cs) c.Tick();
			foreach (var p in go) { var pp = p; new Thread(() => PeerId.Connect(this, pp)) { IsBackground = true }.Start(); }
		}

		internal bool OnConnected(PeerId c)
		{
			lock (sync)
			{
				if (c.gen != gen || (State != TorrentState.Downloading && State != TorrentState.Seeding)) return false;
				if (conns.Any(x => x.PeerID == c.PeerID)) return false;
				conns.Add(c);
			}
			Fire(PeerConnected, this, new PeerConnectionEventArgs(c));
			return true;
		}

		// Пир отключился или прислал choke: его запросы снова свободны
		internal void Release(PeerId c, bool gone)
		{
			bool was = false;
			var evs = new List<BlockEventArgs>();
			lock (sync)
			{
				if (gone) was = conns.Remove(c);
				foreach (var b in c.requests)
					if (!b.Received && b.By == c) { b.Requested = false; b.By = null; evs.Add(new BlockEventArgs(b, c)); }
				c.requests.Clear();
			}
			foreach (var e in evs) PieceManager.Fire(2, e);
			if (was) Fire(PeerDisconnected, this, new PeerConnectionEventArgs(c));
		}

		// Держит у пира до 16 запросов блоков
		internal void RequestMore(PeerId c)
		{
			var evs = new List<BlockEventArgs>();
			lock (sync)
			{
				if (State != TorrentState.Downloading || c.peerChoking || !c.amInterested || c.closed) return;
				while (c.requests.Count < 16)
				{
					Block b = Pick(c);
					if (b == null) break;
					b.Requested = true; b.By = c;
					c.requests.Add(b);
					evs.Add(new BlockEventArgs(b, c));
				}
			}
			foreach (var e in evs) { c.Send(PeerId.Msg(6, e.Piece.Index, e.Block.Offset, e.Block.Length)); PieceManager.Fire(0, e); }
		}

		// Сначала блоки уже начатых кусков, затем новый кусок со случайного места
		Block Pick(PeerId c)
		{
			foreach (var p in active.Values)
				if (c.bits[p.Index])
					foreach (var b in p.Blocks)
						if (!b.Requested && !b.Received) return b;
			int n = have.Length, start = rnd.Next(n);
			for (int k = 0; k < n; k++)
			{
				int i = (start + k) % n;
				if (!have[i] && c.bits[i] && !active.ContainsKey(i)) return (active[i] = new Piece(i, Torrent.PieceSize(i)))[0];
			}
			return null;
		}

		// Принят блок: когда кусок собран — SHA-1, запись на диск, HAVE всем пирам
		internal void OnBlock(PeerId c, int index, int begin, byte[] buf, int off, int len)
		{
			Piece p; Block b; bool done;
			lock (sync)
			{
				if (!active.TryGetValue(index, out p)) return;
				b = p.Blocks.FirstOrDefault(x => x.Offset == begin && x.Length == len);
				if (b == null || b.Received) return;
				Buffer.BlockCopy(buf, off, p.Data, begin, len);
				b.Received = b.Requested = true;
				c.requests.Remove(b);
				if (b.By != null) b.By.requests.Remove(b);
				done = p.AllBlocksReceived;
			}
			PieceManager.Fire(1, new BlockEventArgs(b, c));
			if (!done) return;
			bool ok;
			using (var sha = SHA1.Create()) ok = sha.ComputeHash(p.Data).SequenceEqual(Torrent.Hashes[index]);
			if (ok)
			{
				store.Write(index * Torrent.PieceLength, p.Data, p.Data.Length);
				foreach (var x in p.Blocks) x.Written = true;
			}
			bool complete = false; int g; PeerId[] cs;
			lock (sync)
			{
				active.Remove(index);
				p.Data = null;
				if (ok && !have[index]) { have[index] = true; haveCount++; complete = Complete; }
				if (!ok) foreach (var x in p.Blocks) x.Requested = x.Received = false;
				cs = conns.ToArray(); g = gen;
			}
			Fire(PieceHashed, this, new PieceHashedEventArgs(index, ok));
			if (!ok) return;
			foreach (var x in cs) { x.Send(PeerId.Msg(4, index)); x.UpdateInterest(); }
			if (complete && SetState(TorrentState.Seeding, g))
			{
				TrackerManager.Completed();
				foreach (var x in cs) if (x.seeder) x.Close();
			}
		}

		internal string AnnounceQuery(string ev)
		{
			long left = 0;
			lock (sync) for (int i = 0; i < have.Length; i++) if (!have[i]) left += Torrent.PieceSize(i);
			return "info_hash=" + PeerId.Esc(Torrent.InfoHash.Hash) + "&peer_id=" + PeerId.Esc(Engine.PeerIdBytes) + "&port=" + Engine.Settings.ListenPort
				+ "&uploaded=" + Monitor.DataBytesUploaded + "&downloaded=" + Monitor.DataBytesDownloaded + "&left=" + left
				+ "&compact=1&numwant=50" + (ev == null ? "" : "&event=" + ev);
		}

	}

	// Чтение и запись по сквозному смещению торрента через его файлы под каталогом сохранения
	internal class Storage
	{
		readonly Torrent t;
		readonly string dir;
		internal Storage(Torrent t, string dir) { this.t = t; this.dir = dir; }

		// false, если каких-то байт на диске нет
		internal bool Read(long off, byte[] buf, int bo, int n) => Io(off, buf, bo, n, false);
		internal void Write(long off, byte[] buf, int n) { Io(off, buf, 0, n, true); }

		bool Io(long off, byte[] buf, int bo, int n, bool write)
		{
			lock (this)
				foreach (var f in t.Files)
				{
					if (n == 0) break;
					if (off >= f.Offset + f.Length) continue;
					long fo = off - f.Offset;
					int k = (int)Math.Min(n, f.Length - fo);
					string path = Path.Combine(dir, f.Path);
					if (!write && !File.Exists(path)) return false;
					if (write) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
					using (var fs = new FileStream(path, write ? FileMode.OpenOrCreate : FileMode.Open, write ? FileAccess.Write : FileAccess.Read, FileShare.ReadWrite))
					{
						if (!write && fs.Length < fo + k) return false;
						fs.Position = fo;
						if (write) fs.Write(buf, bo, k);
						else for (int r = 0, got; r < k; r += got)
								if ((got = fs.Read(buf, bo + r, k - r)) <= 0) return false;
					}
					off += k; bo += k; n -= k;
				}
			return n == 0;
		}

		// Перед скачиванием: создать пустые файлы, обрезать слишком длинные
		internal void Prepare()
		{
			lock (this)
				foreach (var f in t.Files)
				{
					var fi = new FileInfo(Path.Combine(dir, f.Path));
					if (fi.Exists ? fi.Length <= f.Length : f.Length > 0) continue;
					Directory.CreateDirectory(fi.DirectoryName);
					using (var fs = fi.Open(FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) fs.SetLength(f.Length);
				}
		}
	}
}
