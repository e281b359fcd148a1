/*
 * Runs the built program end to end, one scenario per test method. Each test instance gets its own
 * temporary work folder. Serve or Configure must write the program's config before Run starts it.
 * Run then polls the visible windows, sends the requested key once and answers each message box.
 * Afterwards the tests check the files in prog, OMS_Version.ini, and the log written by the
 * handed-off OMS_AutoUpdate.exe. Dispose kills every started server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the built program as a user does: a copy of its build output in a temporary folder, its
// config pointed at stubs/UpdateServer on a free loopback port, under $DISPLAY, keys sent with xdotool.
public class AutoSelfUpdateTests : IDisposable
{
	static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../"));
	/// <summary>
	/// Tail is Bin below the tests folder. For example, Bin = Root + "tests/bin/Debug/net48/" gives
	/// Tail "/bin/Debug/net48/", which Built reuses for other projects.
	/// </summary>
	static readonly string Tail = Bin.Substring(Path.Combine(Root, "tests").Length);
	static readonly string StandIn = Built("stubs/OMS_AutoUpdate", "OMS_AutoUpdate.exe");
	/// <summary>
	/// Window titles that Run matches; Box is the title of the program's message boxes.
	/// </summary>
	const string Main = "Optical Management System SelfUpdate", Download = "다운로드", Box = "AutoSelfUpdate";

	readonly string work = Path.Combine(Path.GetTempPath(), "oms_" + Guid.NewGuid().ToString("N"));
	readonly string prog, files;
	readonly List<Process> servers = new List<Process>();
	/// <summary>
	/// Both fields keep their values across Run calls; downloadOpenAtLastBox records whether the
	/// Download window was visible when the last box was answered.
	/// </summary>
	int boxes;
	bool downloadOpenAtLastBox;

	// a file of a project's build output, in the configuration the tests are built in
	static string Built(string project, string file)
	{
		// Root ends in a separator from the trailing "/", so plain concatenation forms the project
		// path.
		return Path.Combine(Root + project + Tail, file);
	}

	public AutoSelfUpdateTests()
	{
		prog = Path.Combine(work, "prog");
		files = Path.Combine(work, "files");
		Directory.CreateDirectory(prog);
		Directory.CreateDirectory(files);
		// No config is copied here, so the program cannot run until Configure writes one.
		File.Copy(Built("src", "OMS_AutoSelfUpdate.exe"), Path.Combine(prog, "OMS_AutoSelfUpdate.exe"));
		foreach (string dll in Directory.GetFiles(Built("src", ""), "*.dll"))
			File.Copy(dll, Path.Combine(prog, Path.GetFileName(dll)));
	}

	public void Dispose()
	{
		foreach (Process p in servers)
			p.Kill();
		Directory.Delete(work, true);
	}

	[Fact]
	public void UpdateDownloadsNewFilesRecordsTheirVersionsAndHandsOff()
	{
		File.Copy(StandIn, Path.Combine(files, "OMS_AutoUpdate.exe"));
		File.WriteAllText(Path.Combine(files, "OMS_Client.omsc"), "<configuration>new</configuration>");
		File.WriteAllText(Path.Combine(files, "ReadMe.txt"), "current");
		File.WriteAllText(Path.Combine(prog, "OMS_Client.exe.config"), "old");
		// Local versions: ReadMe.txt=1 and OMS_AutoUpdate.exe=1.
		File.WriteAllText(Path.Combine(prog, "OMS_Version.ini"), "[VersionAutoUpdate]\r\nReadMe.txt=1\r\nOMS_AutoUpdate.exe=1\r\n");
		// Compared with the local versions, OMS_AutoUpdate.exe goes 1→2 and OMS_Client.omsc is
		// new, so both download; ReadMe.txt stays at 1 and is skipped.
		Serve("OMS_AutoUpdate.exe=2\r\nOMS_Client.omsc=3\r\nReadMe.txt=1\r\n");

		Assert.Equal(0, Run(null, null));

		Assert.Equal(File.ReadAllBytes(StandIn), File.ReadAllBytes(Path.Combine(prog, "OMS_AutoUpdate.exe")));
		Assert.Equal("<configuration>new</configuration>", File.ReadAllText(Path.Combine(prog, "OMS_Client.exe.config")));
		Assert.False(File.Exists(Path.Combine(prog, "OMS_Client.omsc")));
		Assert.False(File.Exists(Path.Combine(prog, "ReadMe.txt")));
		// This follows IniWriteValue. OMS_AutoUpdate.exe is updated in place, and the new
		// OMS_Client.omsc key is inserted after the section's last entry.
		Assert.Equal(new[] { "[VersionAutoUpdate]", "ReadMe.txt=1", "OMS_AutoUpdate.exe=2", "OMS_Client.omsc=3" }, File.ReadAllLines(Path.Combine(prog, "OMS_Version.ini")));
		Assert.True(StandInRan());
	}

	[Fact]
	public void UpToDateDownloadsNothingAndHandsOff()
	{
		// Already present locally, so the hand-off works without any download.
		File.Copy(StandIn, Path.Combine(prog, "OMS_AutoUpdate.exe"));
		File.WriteAllText(Path.Combine(files, "ReadMe.txt"), "current");
		File.WriteAllText(Path.Combine(prog, "OMS_Version.ini"), "[VersionAutoUpdate]\r\nReadMe.txt=1\r\n");
		Serve("ReadMe.txt=1\r\n");

		Assert.Equal(0, Run(null, null));

		Assert.False(File.Exists(Path.Combine(prog, "ReadMe.txt")));
		Assert.True(StandInRan());
	}

	[Fact]
	public void CancelAndEscapeQuitWithoutRecordingOrHandOff()
	{
		File.Copy(StandIn, Path.Combine(prog, "OMS_AutoUpdate.exe"));
		// 30,000,000 bytes keeps the transfer running while Return reaches the Download window.
		File.WriteAllBytes(Path.Combine(files, "Big.bin"), new byte[30000000]);
		Serve("Big.bin=2\r\n");
		Assert.Equal(0, Run(Download, "Return"));
		AssertQuit();

		// the check waits on a service that never answers, while Escape is pressed on the main window
		TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
		// Port 0 lets the system pick a free port; the listener accepts connections but never
		// replies.
		silent.Start();
		Configure(((IPEndPoint)silent.LocalEndpoint).Port);
		Assert.Equal(0, Run(Main, "Escape"));
		silent.Stop();
		AssertQuit();
	}

	[Fact]
	public void ErrorsShowAMessageAndQuitWithoutRecordingOrHandOff()
	{
		File.Copy(StandIn, Path.Combine(prog, "OMS_AutoUpdate.exe"));
		// No versions.txt exists yet, so the service returns no DataSet.
		Serve(null);
		Assert.Equal(0, Run(null, null));
		Assert.True(boxes > 0);
		AssertQuit();

		boxes = 0;
		// Missing.txt is listed but absent, so its download gets a 404.
		Serve("Missing.txt=2\r\n");
		Assert.Equal(0, Run(null, null));
		Assert.True(boxes > 0);
		Assert.False(downloadOpenAtLastBox);
		AssertQuit();
	}

	void AssertQuit()
	{
		Assert.False(File.Exists(Path.Combine(prog, "OMS_Version.ini")));
		Assert.False(StandInRan());
	}

	// starts the stub service on a free port with a version list (null: none) and points the program at it
	void Serve(string versions)
	{
		if (versions != null)
			File.WriteAllText(Path.Combine(files, "versions.txt"), versions);
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		// The port is released at once so the UpdateServer process can bind it.
		free.Start();
		int port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();

		ProcessStartInfo pi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" OMS_Version.ini OMS_AutoUpdate.exe",
			Built("stubs/UpdateServer", "UpdateServer.exe"), port, files));
		pi.UseShellExecute = false;
		pi.RedirectStandardOutput = true;
		Process server = Process.Start(pi);
		servers.Add(server);
		// Waits for the server's first console line so the program isn't started before the
		// listener is up.
		server.StandardOutput.ReadLine();
		Configure(port);
	}

	void Configure(int port)
	{
		string config = File.ReadAllText(Built("src", "OMS_AutoSelfUpdate.exe.config"));
		// Overwrites any earlier config, pointing the service address at the chosen port.
		File.WriteAllText(Path.Combine(prog, "OMS_AutoSelfUpdate.exe.config"), config.Replace(":8787/", ":" + port + "/"));
	}

	// runs the program from its folder; sends key once to the window named target, answers message boxes
	int Run(string target, string key)
	{
		ProcessStartInfo pi = new ProcessStartInfo("mono", "OMS_AutoSelfUpdate.exe");
		pi.WorkingDirectory = prog;
		pi.UseShellExecute = false;
		// Mono's IO mapping makes file names match case-insensitively and accept backslashes.
		pi.EnvironmentVariables["MONO_IOMAP"] = "all";
		using (Process p = Process.Start(pi))
		{
			// At most 200 waits of 300 ms, about 60 s, before the program is killed.
			for (int i = 0; i < 200 && !p.WaitForExit(300); i++)
			{
				Dictionary<string, string> windows = Windows();
				// Requiring i > 5 lets the window sit for about 1.8 s before the key is sent;
				// target becomes null to mark it as sent.
				if (target != null && windows.ContainsKey(target) && i > 5)
				{
					Xdotool("windowfocus " + windows[target] + " key " + key);
					target = null;
				}
				else if (windows.ContainsKey(Box))
				{
					// Re-reading after the pause captures whether Download is still open once the
					// box shows.
					Thread.Sleep(500);
					windows = Windows();
					downloadOpenAtLastBox = windows.ContainsKey(Download);
					boxes++;
					Xdotool("windowfocus " + windows[Box] + " key Return");
				}
			}
			if (!p.HasExited)
				p.Kill();
			// Fails if the program was killed or the target window never appeared.
			Assert.True(p.HasExited && target == null, "program did not exit, or " + target + " was not shown");
			return p.ExitCode;
		}
	}

	// visible windows by name: "id name" lines from xdotool
	static Dictionary<string, string> Windows()
	{
		Dictionary<string, string> windows = new Dictionary<string, string>();
		ProcessStartInfo pi = new ProcessStartInfo("bash", "-c 'for w in $(xdotool search --onlyvisible --name .); do echo $w $(xdotool getwindowname $w); done'");
		foreach (string line in Output(pi).Split('\n'))
			if (line.Contains(" "))
				windows[line.Substring(line.IndexOf(' ') + 1)] = line.Substring(0, line.IndexOf(' '));
		return windows;
	}

	static void Xdotool(string args)
	{
		Output(new ProcessStartInfo("xdotool", args));
	}

	static string Output(ProcessStartInfo pi)
	{
		pi.UseShellExecute = false;
		pi.RedirectStandardOutput = true;
		using (Process p = Process.Start(pi))
		{
			// Output is read to the end before waiting, so a full pipe cannot block the child.
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}
	}

	bool StandInRan()
	{
		string log = Path.Combine(prog, "OMS_AutoUpdate.log");
		// Polls for up to 3 s (30 × 100 ms).
		for (int i = 0; i < 30 && !File.Exists(log); i++)
			Thread.Sleep(100);
		return File.Exists(log);
	}
}
