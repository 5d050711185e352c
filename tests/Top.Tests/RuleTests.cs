/*
 * Checks single rules of Settings and IniFile: how lists and proxies become text, how intervals
 * are kept in whole seconds, what an unknown torrent name gives, and that writing one INI key
 * leaves the rest of the file intact.
 */
using System.IO;
using Top.Core;
using Top.Utilites;
using Xunit;

namespace Top.Tests
{
	/// <summary>
	/// In the Top collection these tests run with the shared fixture in place, so Const.PATH_DATA
	/// holds its config.ini.
	/// </summary>
	[Collection("Top")]
	public class RuleTests
	{
		[Fact]
		public void GetArr_SplitsOnSemicolonKeepsEmptyMiddleDropsTrailing()
		{
			Assert.Equal(new[] { "a", "b" }, Settings.getArr("a;b"));
			Assert.Equal(new[] { "a", "", "b" }, Settings.getArr("a;;b"));
			Assert.Equal(new[] { "a" }, Settings.getArr("a;"));
			Assert.Empty(Settings.getArr(""));
		}

		[Fact]
		public void ProxyToString_AllPartsOrNothing()
		{
			var p = new Settings.Proxy { server = "p", port = 8080, user = "u", password = "x" };
			Assert.Equal("p:8080@u:x", p.ToString());
			p.password = "";
			Assert.Equal("", p.ToString());
		}

		[Fact]
		public void Intervals_StoredInWholeSecondsHeldInMilliseconds()
		{
			string ini = Const.PATH_DATA + "config.ini", saved = File.Exists(ini) ? File.ReadAllText(ini) : null;
			try
			{
				new Settings().intervalUpdate = 2500;
				// 2500 ms is saved as 2 whole seconds and reads back as 2000 ms, so the fraction
				// of a second is lost.
				Assert.Contains("IntervalUpdate=2", File.ReadAllText(ini));
				Assert.Equal(2000, new Settings().intervalUpdate);
			}
			finally
			{
				// The file is restored only if it existed before; otherwise the one these Settings
				// wrote stays.
				if (saved != null)
					File.WriteAllText(ini, saved);
			}
		}

		[Fact]
		public void GetProgramSetting_UnknownNameGivesEmptySetting()
		{
			Assert.Null(new Settings().getProgramSetting("none.torrent").title);
		}

		[Fact]
		public void IniFile_WritingOneKeyKeepsOtherSectionsAndKeys()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "[A]\nx=1\ny=2\n[B]\nx=3\n");
			var ini = new IniFile(path);
			ini.WriteValue("A", "x", 9);
			ini.WriteValue("B", "z", "new");
			Assert.Equal(new[] { "9", "2", "3", "new", "" }, new[] { ini.ReadValue("A", "x"), ini.ReadValue("A", "y"), ini.ReadValue("B", "x"), ini.ReadValue("B", "z"), ini.ReadValue("C", "x") });
			// readValueInt falls back to the given default when the section or key is absent.
			Assert.Equal(7, ini.readValueInt("C", "x", 7));
			File.Delete(path);
		}
	}
}
