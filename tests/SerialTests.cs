using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ud700Dali;
using Xunit;

/// <summary>
/// The stand-in cable: a socat pseudo-terminal pair. Port is the program's end; the DALI module
/// stand-in, when asked for, opens the far end.
/// </summary>
public sealed class SerialLine : IDisposable
{
	/// <summary>
	/// A unique directory per line keeps the two link names apart between test classes, and Dispose
	/// removes it recursively.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory("dali").FullName;
	readonly List<Process> processes = new List<Process>();

	public string Port => Path.Combine(dir, "app");
	public string FarEnd => Path.Combine(dir, "far");

	public SerialLine(bool module)
	{
		// Two raw pty addresses with echo off form a pipe in both directions, and socat places a
		// symlink to each end at Port and FarEnd.
		Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={FarEnd}");
		// socat makes the links after it starts, so this waits up to 5 s for both of them.
		Assert.True(SpinWait.SpinUntil(() => File.Exists(Port) && File.Exists(FarEnd), 5000));
		if (module)
		{
			// The module writes one line once its port is open.
			Assert.NotNull(Start("dotnet", $"DaliModule.dll {FarEnd}").StandardOutput.ReadLine());
		}
	}

	Process Start(string file, string arguments)
	{
		ProcessStartInfo info = new ProcessStartInfo(file, arguments);
		info.RedirectStandardOutput = true;
		// Relative paths such as DaliModule.dll resolve against the test output directory.
		info.WorkingDirectory = AppContext.BaseDirectory;
		processes.Add(Process.Start(info));
		return processes.Last();
	}

	/// <summary>
	/// Opens a port as CommDali.BackgroundRun does.
	/// </summary>
	public static T Open<T>(string name) where T : Comm, new()
	{
		T comm = new T();
		SerialPort port = new SerialPort();

		port.PortName = name;
		// The port parameters are set before OpenPort, in the same order BackgroundRun uses.
		Comm.SetPortParams(port);
		Assert.Equal(Comm.OpenResult.OpenOk, comm.OpenPort(port));
		return comm;
	}

	public void Dispose()
	{
		foreach (Process process in processes)
		{
			// Waiting for each process to exit frees the ptys before the directory is deleted.
			process.Kill();
			process.WaitForExit();
		}
		Directory.Delete(dir, true);
	}
}

public sealed class SerialTests : IDisposable
{
	readonly SerialLine line = new SerialLine(true);
	/// <summary>
	/// Callback states queue here, so a test can wait for each one with a timeout.
	/// </summary>
	readonly BlockingCollection<(string port, int progress, bool connect)> states = new BlockingCollection<(string, int, bool)>();
	CommDali comm;

	public void Dispose()
	{
		comm?.Close();
		line.Dispose();
	}

	void ChangeDetectState(Comm sender, string port_name, int progress, bool connect)
	{
		states.Add((port_name, progress, connect));
	}

	void Open()
	{
		comm = SerialLine.Open<CommDali>(line.Port);
	}

	static ChannelData PowerOn()
	{
		ChannelData data = new ChannelData();

		data.FadeTime = 0;
		data.FadeRate = 7;
		return data;
	}

	static byte[] Page0()
	{
		// Bytes 3 and 4 are the escape and flag values, so the write and the read both have to
		// stuff and unstuff them.
		byte[] page = Enumerable.Repeat((byte) 0x55, 256).ToArray();

		page[3] = 0x7E;
		page[4] = 0x7F;
		return page;
	}

	[Fact]
	public void LoadReadsPage0AndBothChannels()
	{
		Open();

		// As LoadData_Task.
		Assert.Equal(Enumerable.Repeat((byte) 0xFF, 256), comm.GetMemory(0));
		IniFileTests.AssertSameChannel(PowerOn(), comm.GetParams(0));
		IniFileTests.AssertSameChannel(PowerOn(), comm.GetParams(1));
	}

	[Fact]
	public void StoreWritesWhatLoadReadsBack()
	{
		ChannelData ch0 = IniFileTests.FullChannel(0);
		ChannelData ch1 = IniFileTests.FullChannel(1);
		Open();

		// As StoreData_Task.
		Assert.True(comm.WriteMemory(0, 0, Page0(), 33) && comm.SetParams(0, ch0) && comm.SetParams(1, ch1));

		// A count of 33 writes only the first 33 bytes, so the page reads as those 33 followed by
		// 223 bytes of 0xFF.
		Assert.Equal(Page0().Take(33).Concat(Enumerable.Repeat((byte) 0xFF, 256 - 33)), comm.GetMemory(0));
		IniFileTests.AssertSameChannel(ch0, comm.GetParams(0));
		IniFileTests.AssertSameChannel(ch1, comm.GetParams(1));
	}

	[Fact]
	public void EraseClearsPage0AndResetsBothChannels()
	{
		Open();
		comm.WriteMemory(0, 0, Page0(), 33);
		comm.SetParams(0, IniFileTests.FullChannel(0));
		comm.SetParams(1, IniFileTests.FullChannel(1));

		// As ResetAll_Task, whose ResetParams is private.
		Assert.Equal(Enumerable.Repeat((byte) 0xFF, 256), comm.EraseMemory(0));
		// ResetParams is called through reflection and must return true.
		Assert.True((bool) typeof(CommDali).GetMethod("ResetParams", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(comm, null));
		IniFileTests.AssertSameChannel(PowerOn(), comm.GetParams(0));
		IniFileTests.AssertSameChannel(PowerOn(), comm.GetParams(1));
	}

	[Fact]
	public void ConnectAnswersWithThePortOrWithNone()
	{
		comm = new CommDali();
		// The result arrives through the callback, so the test waits for a single state: this
		// port, progress 100, connected.
		comm.OpenPort(ChangeDetectState, line.Port);
		Assert.True(states.TryTake(out var state, 5000));
		Assert.Equal((line.Port, 100, true), state);
		comm.Close();

		// For a port that does not exist, the state carries no port name and connect is false.
		comm.OpenPort(ChangeDetectState, line.Port + "-none");
		Assert.True(states.TryTake(out state, 5000));
		Assert.Equal((null, 100, false), state);
	}

	[Fact]
	public void DetectFindsNoListedPort()
	{
		comm = new CommDali();
		comm.DetectPort(ChangeDetectState);

		(string port, int progress, bool connect) state;
		do
		{
			// States naming a port are dropped, and the first state with no port must come at
			// progress 100. Each wait gives up after 30 s.
			Assert.True(states.TryTake(out state, 30000));
		}
		while (state.port != null);
		Assert.Equal(100, state.progress);
	}

	[Fact]
	public void VersionGivesTheModuleNumbers()
	{
		Open();

		// Value throws if GetVersion returned null.
		CommDali.Version version = comm.GetVersion().Value;

		Assert.True(version.DaliSupport);
		Assert.Equal((1, 5), (version.CommModule.Major, version.CommModule.Minor));
		Assert.Equal(new[] { (2, 0), (2, 1) }, version.DimmerModules.Select(m => (m.Major, m.Minor)));
	}
}

/// <summary>
/// Raw frames written to the far end of a cable with no module on it.
/// </summary>
public sealed class FramingTests : IDisposable
{
	readonly SerialLine line = new SerialLine(false);
	readonly SerialPort far = new SerialPort();
	readonly Comm comm;

	public FramingTests()
	{
		comm = SerialLine.Open<Comm>(line.Port);
		far.PortName = line.FarEnd;
		Comm.SetPortParams(far);
		far.Open();
	}

	public void Dispose()
	{
		far.Close();
		comm.Close();
		line.Dispose();
	}

	void Write(params byte[] bytes)
	{
		far.Write(bytes, 0, bytes.Length);
	}

	[Fact]
	public void FrameWithWrongChecksumIsRefused()
	{
		// The first frame sums to 0xFF and the second to 0x100, which is 0 in a byte, so only the
		// second passes the checksum.
		Write(0x7F, 0x00, 0x08, 0x01, 0x02, 0xF4, 0x7F);
		Write(0x7F, 0x00, 0x08, 0x01, 0x02, 0xF5, 0x7F);

		// Each call consumes one frame, so the refused frame must be read first.
		Assert.False(comm.ReceiveMessage());
		Assert.True(comm.ReceiveMessage());
		Assert.Equal(4, comm.RecSize());
	}

	[Fact]
	public void FrameOfAnotherNameIsSkipped()
	{
		// This frame's checksum is correct, but its name is 0x09, so a receive asking for name
		// 0x08 passes over it.
		Write(0x7F, 0x00, 0x09, 0xF7, 0x7F);
		// Payload 7E 7F, each escaped.
		Write(0x7F, 0x00, 0x08, 0x7E, 0x00, 0x7E, 0x01, 0xFB, 0x7F);

		Assert.True(comm.ReceiveMessage(0x08, 0, 0, 3));
		Assert.Equal(0x7E, comm.ReadMessage());
		Assert.Equal(0x7F, comm.ReadMessage());
		// Both unescaped payload bytes have been read, so nothing is left.
		Assert.Equal(0, comm.RecLeft());
	}
}
