// Заглушка (stand-in) библиотеки MonoTorrent для клиента Top, написанная по её вызовам в проекте:
// чтение bencode, загрузка .torrent (один или много файлов), info hash = SHA-1 словаря info.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MonoTorrent.Common
{
	// Состояние торрента. Порядок менять нельзя: Core индексирует им массив
	public enum TorrentState { Stopped, Paused, Downloading, Seeding, Hashing, Stopping }

	// SHA-1 от байтов словаря info
	public class InfoHash
	{
		internal InfoHash(byte[] hash) { Hash = hash; }
		public byte[] Hash { get; }
	}

	// Файл торрента; Path — путь относительно каталога сохранения
	public class TorrentFile
	{
		public string Path { get; internal set; }
		public long Length { get; internal set; }
		internal long Offset;
	}

	public class Torrent
	{
		public string Name { get; private set; }
		public string TorrentPath { get; private set; }
		public long Size { get; private set; }
		public long PieceLength { get; private set; }
		public TorrentFile[] Files { get; private set; }
		public InfoHash InfoHash { get; private set; }
		public int PieceCount => Hashes.Length;
		internal byte[][] Hashes;
		internal List<List<string>> AnnounceUrls = new List<List<string>>();

		internal int PieceSize(int i) => (int)Math.Min(PieceLength, Size - i * PieceLength);

		public static Torrent Load(string path)
		{
			Torrent t = Load(File.ReadAllBytes(path));
			t.TorrentPath = System.IO.Path.GetFullPath(path);
			return t;
		}

		// Скачивает .torrent по HTTP в папку folder и загружает его оттуда
		public static Torrent Load(Uri url, string folder)
		{
			// In this stub the second argument is a folder, and the file name comes from the URL
			// path (download.torrent if that is empty). MonoTorrent's Load(Uri, string) takes it
			// as the full path of the file to save.
			string name = System.IO.Path.GetFileName(url.LocalPath);
			if (string.IsNullOrEmpty(name)) name = "download.torrent";
			Directory.CreateDirectory(folder);
			string path = System.IO.Path.Combine(folder, name);
			using (var wc = new WebClient()) wc.DownloadFile(url, path);
			return Load(path);
		}

		static Torrent Load(byte[] data)
		{
			var dec = new BDecoder(data);
			var root = dec.Read(0) as Dictionary<string, object>;
			if (root == null || !root.ContainsKey("info") || dec.InfoStart < 0) throw new FormatException("В торрент-файле нет словаря info");
			var info = (Dictionary<string, object>)root["info"];
			var t = new Torrent();
			using (var sha = SHA1.Create()) t.InfoHash = new InfoHash(sha.ComputeHash(data, dec.InfoStart, dec.InfoEnd - dec.InfoStart));
			t.Name = Safe(BDecoder.Str(info["name"]));
			t.PieceLength = (long)info["piece length"];
			var pieces = (byte[])info["pieces"];
			if (t.PieceLength <= 0 || t.PieceLength > 1 << 26 || pieces.Length % 20 != 0) throw new FormatException("Неверные куски торрента");
			t.Hashes = new byte[pieces.Length / 20][];
			for (int i = 0; i < t.Hashes.Length; i++) { t.Hashes[i] = new byte[20]; Buffer.BlockCopy(pieces, i * 20, t.Hashes[i], 0, 20); }
			var files = new List<TorrentFile>();
			object v;
			if (info.TryGetValue("files", out v))
				foreach (Dictionary<string, object> f in (List<object>)v)
				{
					var parts = ((List<object>)f["path"]).Select(p => Safe(BDecoder.Str(p)));
					files.Add(new TorrentFile { Path = System.IO.Path.Combine(new[] { t.Name }.Concat(parts).ToArray()), Length = (long)f["length"] });
				}
			else
				files.Add(new TorrentFile { Path = t.Name, Length = (long)info["length"] });
			foreach (var f in files) { if (f.Length < 0) throw new FormatException("Неверная длина файла"); f.Offset = t.Size; t.Size += f.Length; }
			t.Files = files.ToArray();
			if ((t.Size + t.PieceLength - 1) / t.PieceLength != t.Hashes.Length) throw new FormatException("Число кусков не совпадает с размером");
			if (root.TryGetValue("announce-list", out v) && v is List<object>)
				foreach (var tier in (List<object>)v)
					if (tier is List<object>) t.AnnounceUrls.Add(((List<object>)tier).Select(BDecoder.Str).ToList());
			if (t.AnnounceUrls.Count == 0 && root.TryGetValue("announce", out v))
				t.AnnounceUrls.Add(new List<string> { BDecoder.Str(v) });
			return t;
		}

		// Компонент пути не должен выводить за каталог сохранения
		static string Safe(string s)
		{
			if (s == "" || s == "." || s == "..") return "_";
			foreach (char c in System.IO.Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' })) s = s.Replace(c, '_');
			return s;
		}
	}

	// Разбор bencode: long, byte[], List<object>, Dictionary<string, object>
	internal class BDecoder
	{
		readonly byte[] d;
		int p;
		// Границы словаря info верхнего уровня
		public int InfoStart = -1, InfoEnd;

		public BDecoder(byte[] data) { d = data; }
		public static object Decode(byte[] data) => new BDecoder(data).Read(0);
		public static string Str(object o) => Encoding.UTF8.GetString((byte[])o);

		public object Read(int depth)
		{
			if (depth > 64) throw new FormatException("Слишком глубокая вложенность bencode");
			byte c = Peek();
			if (c == 'i') { p++; return long.Parse(Until('e'), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); }
			if (c == 'l')
			{
				p++; var l = new List<object>();
				while (Peek() != 'e') l.Add(Read(depth + 1));
				p++; return l;
			}
			if (c == 'd')
			{
				p++; var m = new Dictionary<string, object>();
				while (Peek() != 'e')
				{
					string k = Str(ReadBytes());
					int s = p;
					m[k] = Read(depth + 1);
					if (depth == 0 && k == "info") { InfoStart = s; InfoEnd = p; }
				}
				p++; return m;
			}
			return ReadBytes();
		}

		byte Peek()
		{
			if (p >= d.Length) throw new FormatException("Неожиданный конец bencode");
			return d[p];
		}

		string Until(char end)
		{
			int s = p;
			while (Peek() != end) p++;
			return Encoding.ASCII.GetString(d, s, p++ - s);
		}

		byte[] ReadBytes()
		{
			int n = int.Parse(Until(':'), NumberStyles.None, CultureInfo.InvariantCulture);
			if (p + n > d.Length) throw new FormatException("Строка bencode выходит за конец данных");
			var r = new byte[n];
			Buffer.BlockCopy(d, p, r, 0, n);
			p += n;
			return r;
		}
	}
}
