/*
 * Round-trips ChannelData through IniFile sections and checks plain IniFile reads and writes. Each
 * test instance uses its own temporary path, which Dispose deletes. The two helpers are also used
 * by the serial tests, to compare channels and to build fully set ones.
 */
using System;
using System.IO;
using System.Linq;
using Ud700Dali;
using Xunit;

public class IniFileTests : IDisposable
{
	/// <summary>
	/// The Guid makes the path unique for each test instance, and the file exists only once
	/// something writes to it.
	/// </summary>
	readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");

	public void Dispose()
	{
		// File.Delete does not throw when the file was never created, as happens when a test fails
		// before writing.
		File.Delete(path);
	}

	/// <summary>
	/// Compares every stored field one by one, so a failure names the field that differs.
	/// </summary>
	internal static void AssertSameChannel(ChannelData expected, ChannelData actual)
	{
		Assert.Equal(expected.RandomAddress, actual.RandomAddress);
		Assert.Equal(expected.ShortAddress, actual.ShortAddress);
		Assert.Equal(expected.Groups, actual.Groups);
		Assert.Equal(expected.Scenes, actual.Scenes);
		Assert.Equal(expected.FadeTime, actual.FadeTime);
		Assert.Equal(expected.FadeRate, actual.FadeRate);
		Assert.Equal(expected.MinLevel, actual.MinLevel);
		Assert.Equal(expected.MaxLevel, actual.MaxLevel);
		Assert.Equal(expected.StartLevel, actual.StartLevel);
		Assert.Equal(expected.FailureLevel, actual.FailureLevel);
	}

	/// <summary>
	/// The seed shifts every field, so two channels built with seeds 0 and 1 differ everywhere.
	/// With seed 1, for example, the random address is 0x123480, the short address 0x3E and the
	/// scenes 1, 17, 33 and so on.
	/// </summary>
	internal static ChannelData FullChannel(int seed)
	{
		ChannelData data = new ChannelData();

		data.RandomAddress = (uint) (0x12347F + seed);
		data.ShortAddress = (byte) (0x3F - seed);
		data.Groups = (uint) (0x8421 + seed);
		for (int i = 0; i < data.Scenes.Length; i++)
		{
			data.Scenes[i] = (byte) (i * 16 + seed);
		}
		// The last scene is set to 0xFF whatever the seed, in place of 240 + seed.
		data.Scenes[15] = 0xFF;
		data.FadeTime = (ushort) (0x2000 + seed);
		data.FadeRate = (byte) (0x0A + seed);
		data.MinLevel = (byte) (5 + seed);
		data.MaxLevel = (byte) (200 + seed);
		data.StartLevel = (byte) (100 + seed);
		data.FailureLevel = (byte) (50 + seed);
		return data;
	}

	[Fact]
	public void SaveThenOpenGivesEachChannelBack()
	{
		IniFile ini = new IniFile(path);
		ChannelData first = FullChannel(0);
		ChannelData second = FullChannel(1);

		first.Store(ini, "Channel1");
		second.Store(ini, "Channel2");

		ChannelData loaded1 = new ChannelData();
		ChannelData loaded2 = new ChannelData();
		// New IniFile objects on the same path read back what the two stores left in the file.
		loaded1.Load(new IniFile(path), "Channel1");
		loaded2.Load(new IniFile(path), "Channel2");
		AssertSameChannel(first, loaded1);
		AssertSameChannel(second, loaded2);
	}

	[Fact]
	public void PartialSectionLoadsDefaults()
	{
		// Starting from a fully set channel shows that Load replaces every field. Keys that are
		// missing, and MaxLevel's non-hex value, give a new ChannelData's defaults. ShortAddress
		// 1A reads as 0x1A, while Scene3's 77 reads as 77.
		File.WriteAllText(path, "[Channel1]\nShortAddress=1A\nScene3=77\nMaxLevel=high\n");
		ChannelData loaded = FullChannel(0);

		loaded.Load(new IniFile(path), "Channel1");

		ChannelData expected = new ChannelData();
		expected.ShortAddress = 0x1A;
		expected.Scenes[3] = 77;
		AssertSameChannel(expected, loaded);
	}

	[Fact]
	public void LongPage0LineReadsBackWhole()
	{
		IniFile ini = new IniFile(path);
		// This builds "0 1 2 … FF", which is 256 values and 751 characters on one line.
		string page0 = string.Concat(Enumerable.Range(0, 256).Select(i => string.Format("{0:X} ", i))).TrimEnd();

		ini.IniWriteValue("MEMORY", "PAGE0", page0);

		Assert.Equal(page0, new IniFile(path).IniReadValue("MEMORY", "PAGE0"));
		// A key that is absent reads as an empty string.
		Assert.Equal("", ini.IniReadValue("MEMORY", "PAGE1"));
	}
}
