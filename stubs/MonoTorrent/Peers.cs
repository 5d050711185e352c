// Заглушка (stand-in) библиотеки MonoTorrent для клиента Top: протокол пиров BEP 3 поверх TCP
// (рукопожатие, bitfield/have, interested/unchoke, request/piece) и общий слушатель порта.
// Шифрование (MSE) и расширения (fast, DHT, PEX) не поддерживаются: только открытый протокол.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MonoTorrent.Client.Encryption
{
	[Flags]
	public enum EncryptionTypes { None = 0, PlainText = 1, RC4Header = 2, RC4Full = 4, All = 7 }
}

namespace MonoTorrent.Client
{
	using MonoTorrent.Client.Encryption;

	// Адрес пира tcp://адрес:порт/; peer_id и шифрование не используются
	public class Peer
	{
		public Peer(string peerId, Uri connectionUri, EncryptionTypes encryption) { ConnectionUri = connectionUri; }
		internal readonly Uri ConnectionUri;
		internal bool busy, self, seeder;
		internal DateTime next;
		public override string ToString() => ConnectionUri.Host + ":" + ConnectionUri.Port;
	}

	// Счётчики байт и скорость (байт/с), усреднённая по секундным замерам
	public class ConnectionMonitor
	{
		long dd, du, pd, pu, lastDown, lastUp;
		DateTime last = DateTime.UtcNow;
		public long DataBytesDownloaded => Interlocked.Read(ref dd);
		public long DataBytesUploaded => Interlocked.Read(ref du);
		public long ProtocolBytesDownloaded => Interlocked.Read(ref pd);
		public long ProtocolBytesUploaded => Interlocked.Read(ref pu);
		public int DownloadSpeed { get; private set; }
		public int UploadSpeed { get; private set; }

		internal void Add(bool down, long data, long proto)
		{
			if (down) { Interlocked.Add(ref dd, data); Interlocked.Add(ref pd, proto); }
			else { Interlocked.Add(ref du, data); Interlocked.Add(ref pu, proto); }
		}

		internal void Tick()
		{
			lock (this)
			{
				var now = DateTime.UtcNow;
				double s = (now - last).TotalSeconds;
				if (s < 0.5) return;
				long d = DataBytesDownloaded + ProtocolBytesDownloaded, u = DataBytesUploaded + ProtocolBytesUploaded;
				DownloadSpeed = (int)((DownloadSpeed + (d - lastDown) / s) / 2);
				UploadSpeed = (int)((UploadSpeed + (u - lastUp) / s) / 2);
				lastDown = d; lastUp = u; last = now;
			}
		}

		internal void Reset() { lock (this) DownloadSpeed = UploadSpeed = 0; }
	}

	// Программа пира по peer_id: стиль Azureus (-XXvvvv-) или Mainline (A2-1-36-0-)
	public class Software
	{
		static readonly Dictionary<string, string> names = new Dictionary<string, string> {
			{ "AR", "Aria2" }, { "A2", "Aria2" }, { "TR", "Transmission" }, { "qB", "qBittorrent" }, { "UT", "uTorrent" },
			{ "LT", "libtorrent" }, { "lt", "libTorrent" }, { "DE", "Deluge" }, { "MO", "MonoTorrent" }, { "TP", "Top" }, { "M", "BitTorrent" } };
		readonly string version = "";

		internal Software(string id)
		{
			var g = Regex.Match(id, @"^-(\w\w)(\w)(\w)(\w)(\w)-|^(\w\w?)-(\d+)-(\d+)-(\d+)-").Groups.Cast<Group>().Skip(1).Where(x => x.Success).Select(x => x.Value).ToArray();
			string n;
			Client = g.Length == 0 ? "Unknown" : names.TryGetValue(g[0], out n) ? n : g[0];
			version = string.Join(".", g.Skip(1));
		}
		public string Client { get; }
		public override string ToString() => (Client + " " + version).Trim();
	}

	// Соединение с пиром: поток чтения сообщений и поток записи из очереди
	public class PeerId
	{
		readonly TorrentManager m;
		readonly Socket sock;
		readonly BlockingCollection<byte[]> outq = new BlockingCollection<byte[]>();
		readonly byte[] reserved;
		readonly string endpoint;
		internal readonly Peer peer;
		internal readonly int gen;
		internal readonly bool[] bits;
		internal readonly List<Block> requests = new List<Block>();
		internal bool amChoking = true, amInterested, peerChoking = true, peerInterested, seeder;
		internal volatile bool closed;
		int bitCount;
		DateTime lastSend = DateTime.UtcNow, lastRecv = DateTime.UtcNow, lastData = DateTime.UtcNow;

		PeerId(TorrentManager m, Socket s, Peer p, int gen, byte[] h, byte[] id)
		{
			this.m = m; sock = s; peer = p; this.gen = gen; reserved = h;
			bits = new bool[m.have.Length];
			endpoint = p != null ? p.ToString() : s.RemoteEndPoint.ToString();
			PeerID = Esc(id);
			ClientApp = new Software(PeerID);
			Count(true, 0, 68); Count(false, 0, 68);
		}

		public string PeerID { get; }
		public Software ClientApp { get; }
		public bool IsSeeder => seeder;
		// Пир не даёт нам качать (choke)
		public bool IsChoking => peerChoking;
		// Пир хочет качать у нас
		public bool IsInterested => peerInterested;
		// Наши запросы блоков к пиру, ещё без ответа
		public int IsRequestingPiecesCount { get { lock (m.sync) return requests.Count; } }
		// Отправлено пиру блоков
		public int PiecesSent { get; private set; }
		/// <summary>
		/// In this stub this only reads the fast-extension bit from the peer's handshake, and the
		/// stub itself never uses that extension; MonoTorrent implements the extension's messages.
		/// </summary>
		public bool SupportsFastPeer => (reserved[27] & 4) != 0;
		public ConnectionMonitor Monitor { get; } = new ConnectionMonitor();
		public override string ToString() => endpoint;

		// Как в URL: безопасные символы как есть, остальное %XX
		internal static string Esc(byte[] b) => string.Concat(b.Select(x => x < 128 && (char.IsLetterOrDigit((char)x) || "-_.~".IndexOf((char)x) >= 0) ? ((char)x).ToString() : "%" + x.ToString("X2")));

		internal static bool IsHandshake(byte[] h) => h[0] == 19 && Encoding.ASCII.GetString(h, 1, 19) == "BitTorrent protocol";

		internal static void Connect(TorrentManager m, Peer p)
		{
			var tc = new TcpClient();
			try
			{
				var ar = tc.BeginConnect(p.ConnectionUri.DnsSafeHost, p.ConnectionUri.Port, null, null);
				if (!ar.AsyncWaitHandle.WaitOne(10000)) throw new TimeoutException();
				tc.EndConnect(ar);
				Shake(m, tc.Client, p, null);
			}
			catch (Exception) { }
			finally { tc.Close(); lock (m.sync) p.busy = false; }
		}

		// Рукопожатие. Исходящее (p != null) ждёт ответ целиком; у входящего слушатель уже прочёл 48 байт (до info hash)
		internal static void Shake(TorrentManager m, Socket s, Peer p, byte[] h)
		{
			int g;
			lock (m.sync) g = m.gen;
			s.ReceiveTimeout = 20000;
			var my = new byte[68];
			my[0] = 19;
			Encoding.ASCII.GetBytes("BitTorrent protocol", 0, 19, my, 1);
			Buffer.BlockCopy(m.Torrent.InfoHash.Hash, 0, my, 28, 20);
			Buffer.BlockCopy(m.Engine.PeerIdBytes, 0, my, 48, 20);
			s.Send(my);
			if (p != null)
			{
				ReadFull(s, h = new byte[48], 48);
				if (!IsHandshake(h) || !h.Skip(28).SequenceEqual(m.Torrent.InfoHash.Hash)) throw new IOException("Чужое рукопожатие");
			}
			var id = new byte[20];
			ReadFull(s, id, 20);
			if (id.SequenceEqual(m.Engine.PeerIdBytes)) { if (p != null) p.self = true; return; }
			new PeerId(m, s, p, g, h, id).Run();
		}

		internal static void ReadFull(Socket s, byte[] b, int n)
		{
			for (int r = 0, got; r < n; r += got)
				if ((got = s.Receive(b, r, n - r, SocketFlags.None)) <= 0) throw new IOException("Соединение закрыто");
		}

		static int Get(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
		static void Put(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

		internal static byte[] Msg(byte id, params int[] args)
		{
			var b = new byte[5 + 4 * args.Length];
			Put(b, 0, 1 + 4 * args.Length);
			b[4] = id;
			for (int i = 0; i < args.Length; i++) Put(b, 5 + 4 * i, args[i]);
			return b;
		}

		void Count(bool down, long data, long proto) { Monitor.Add(down, data, proto); m.Monitor.Add(down, data, proto); }

		internal void Send(byte[] msg)
		{
			try { if (!closed) outq.Add(msg); } catch (InvalidOperationException) { }
		}

		void WriteLoop()
		{
			try
			{
				foreach (var msg in outq.GetConsumingEnumerable())
				{
					sock.Send(msg);
					lastSend = DateTime.UtcNow;
					bool piece = msg.Length > 13 && msg[4] == 7;
					Count(false, piece ? msg.Length - 13 : 0, piece ? 13 : msg.Length);
				}
			}
			catch (Exception) { }
			Close();
		}

		void Run()
		{
			try
			{
				sock.ReceiveTimeout = 0;
				sock.SendTimeout = 60000;
				new Thread(WriteLoop) { IsBackground = true }.Start();
				lock (m.sync)
					if (m.haveCount > 0)
					{
						var b = new byte[5 + (bits.Length + 7) / 8];
						Put(b, 0, b.Length - 4);
						b[4] = 5;
						for (int i = 0; i < bits.Length; i++) if (m.have[i]) b[5 + i / 8] |= (byte)(0x80 >> (i % 8));
						Send(b);
					}
				if (!m.OnConnected(this)) return;
				var hdr = new byte[4];
				while (!closed)
				{
					ReadFull(sock, hdr, 4);
					int len = Get(hdr, 0);
					if (len < 0 || len > (1 << 18) + bits.Length / 8) throw new IOException("Слишком длинное сообщение");
					lastRecv = DateTime.UtcNow;
					if (len == 0) { Count(true, 0, 4); continue; }
					var msg = new byte[len];
					ReadFull(sock, msg, len);
					bool piece = msg[0] == 7 && len > 9;
					Count(true, piece ? len - 9 : 0, piece ? 13 : len + 4);
					Handle(msg, len);
				}
			}
			catch (Exception) { }
			finally { Close(); }
		}

		void Handle(byte[] msg, int len)
		{
			int n = bits.Length;
			// Cancel (8) and any other message id fall through with no effect in this stub, so a
			// block already queued for the peer is still sent; MonoTorrent handles cancel
			// messages.
			switch (msg[0])
			{
				case 0: peerChoking = true; m.Release(this, false); break;
				case 1: peerChoking = false; m.RequestMore(this); break;
				case 2:
					peerInterested = true;
					if (amChoking) Send(Msg(1));
					amChoking = false;
					break;
				case 3: peerInterested = false; break;
				case 4:
				case 5:
					lock (m.sync)
					{
						if (msg[0] == 4)
						{
							int i = Get(msg, 1);
							if (i < 0 || i >= n) throw new IOException("Неверный номер куска");
							if (!bits[i]) { bits[i] = true; bitCount++; }
						}
						else
						{
							if (len - 1 < (n + 7) / 8) throw new IOException("Короткий bitfield");
							bitCount = 0;
							for (int i = 0; i < n; i++) if (bits[i] = (msg[1 + i / 8] & (0x80 >> (i % 8))) != 0) bitCount++;
						}
						seeder = bitCount == n;
						if (peer != null) peer.seeder = seeder;
					}
					if (seeder && m.Complete) { Close(); return; }
					UpdateInterest();
					break;
				case 6: if (len >= 13) Serve(Get(msg, 1), Get(msg, 5), Get(msg, 9)); break;
				case 7:
					if (len < 9) break;
					lastData = DateTime.UtcNow;
					m.OnBlock(this, Get(msg, 1), Get(msg, 5), msg, 9, len - 9);
					m.RequestMore(this);
					break;
			}
		}

		// Ответ на запрос блока, если у нас есть этот кусок
		void Serve(int index, int begin, int length)
		{
			if (amChoking || index < 0 || index >= bits.Length || length <= 0 || length > 1 << 17 || begin < 0) return;
			lock (m.sync) if (!m.have[index]) return;
			if ((long)begin + length > m.Torrent.PieceSize(index)) return;
			var b = new byte[13 + length];
			Put(b, 0, 9 + length); b[4] = 7; Put(b, 5, index); Put(b, 9, begin);
			if (!m.store.Read(index * m.Torrent.PieceLength + begin, b, 13, length)) return;
			Send(b);
			PiecesSent++;
		}

		// interested, если у пира есть нужные нам куски, иначе not interested
		internal void UpdateInterest()
		{
			bool want = false;
			lock (m.sync)
			{
				for (int i = 0; i < bits.Length && !want; i++) want = bits[i] && !m.have[i];
				if (want == amInterested) return;
				amInterested = want;
			}
			Send(Msg((byte)(want ? 2 : 3)));
			if (want) m.RequestMore(this);
		}

		// Раз в секунду: скорость, keep-alive, разрыв зависших соединений
		internal void Tick()
		{
			Monitor.Tick();
			var now = DateTime.UtcNow;
			bool stalled;
			lock (m.sync) stalled = requests.Count > 0 && (now - lastData).TotalSeconds > 60;
			if (stalled || (now - lastRecv).TotalSeconds > 180) { Close(); return; }
			if ((now - lastSend).TotalSeconds > 90) Send(new byte[4]);
			m.RequestMore(this);
		}

		internal void Close()
		{
			lock (outq) { if (closed) return; closed = true; }
			try { sock.Close(); } catch (Exception) { }
			outq.CompleteAdding();
			m.Release(this, true);
		}
	}

	// Один слушатель на порт для всех движков; входящее соединение отдаётся торренту по info hash
	internal class Listener
	{
		static readonly Dictionary<int, Listener> all = new Dictionary<int, Listener>();
		readonly TcpListener tcp;
		readonly List<TorrentManager> ms = new List<TorrentManager>();
		Listener(TcpListener t) { tcp = t; }

		internal static void Register(TorrentManager m)
		{
			int port = m.Engine.Settings.ListenPort;
			lock (all)
			{
				Listener l;
				if (!all.TryGetValue(port, out l))
					try
					{
						var t = new TcpListener(IPAddress.Any, port);
						if (Environment.OSVersion.Platform == PlatformID.Unix) t.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
						t.Start();
						all[port] = l = new Listener(t);
						new Thread(l.Loop) { IsBackground = true }.Start();
					}
					catch (Exception ex) { Trace.WriteLine("MonoTorrent: порт " + port + ": " + ex.Message); return; }
				if (!l.ms.Contains(m)) l.ms.Add(m);
			}
		}

		internal static void Unregister(TorrentManager m)
		{
			lock (all)
				foreach (var kv in all.ToList())
					if (kv.Value.ms.Remove(m) && kv.Value.ms.Count == 0) { kv.Value.tcp.Stop(); all.Remove(kv.Key); }
		}

		void Loop()
		{
			try
			{
				while (true)
				{
					Socket s = tcp.AcceptSocket();
					new Thread(() => Incoming(s)) { IsBackground = true }.Start();
				}
			}
			catch (Exception) { }
		}

		void Incoming(Socket s)
		{
			try
			{
				s.ReceiveTimeout = 20000;
				var h = new byte[48];
				PeerId.ReadFull(s, h, 48);
				if (!PeerId.IsHandshake(h)) throw new IOException("Не BitTorrent");
				TorrentManager m;
				lock (all) m = ms.FirstOrDefault(x => x.Torrent.InfoHash.Hash.SequenceEqual(h.Skip(28)));
				if (m == null) throw new IOException("Неизвестный info hash");
				PeerId.Shake(m, s, null, h);
			}
			catch (Exception) { }
			finally { s.Close(); }
		}
	}
}
