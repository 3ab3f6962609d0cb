/*
 * Exercises the launcher form end to end: each test writes an XML config into the output folder,
 * builds a launcher on the test thread and clicks its tray menu items, which are reached by
 * reflection on the private _tray field. While Application.DoEvents pumps messages, the test polls
 * the text of the ConsoleLog control. The _launchers and _files lists are shared between a test
 * and Dispose, which stops each launcher still open and deletes each recorded file. Whether a
 * started process is alive is read from /proc. The assembly attribute runs tests one at a time,
 * since they share the working directory, the config.xml path and a registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EywLauncher.Tests
{
	// Drives the launcher on the test thread as Program.Main builds it, through its own tray menu,
	// pumping Windows Forms messages while it waits. The EyesWeb and Python programs are the
	// stand-ins in stubs/.
	public class LauncherTests : IDisposable
	{
		static readonly string TestFolder = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Five folder levels up from the output folder; the configs point at the EyesWeb and
		/// Python programs kept there.
		/// </summary>
		static readonly string Stubs = Path.GetFullPath(Path.Combine(TestFolder, "../../../../../stubs"));
		static readonly string EyesWeb = Stubs + "/EyesWeb";
		static readonly string Python = Stubs + "/Python";
		/// <summary>
		/// Every launcher a test creates, so that Dispose can stop the ones not yet disposed.
		/// </summary>
		readonly List<EywLauncher> _launchers = new List<EywLauncher>();
		/// <summary>
		/// Paths deleted in Dispose. File.Delete does not throw for a path that does not exist, so
		/// outputs a test may never produce can be listed too.
		/// </summary>
		readonly List<string> _files = new List<string>();

		EywLauncher Launch(string config)
		{
			// The working directory is reset before every launch, so a change made earlier cannot
			// carry into this one.
			Directory.SetCurrentDirectory(TestFolder);
			// Every test writes the same config.xml, and each write registers it again; deleting
			// it twice is harmless.
			string configFile = WriteFile(TestFolder + "/config.xml", config);
			var launcher = new EywLauncher(false, configFile);
			_launchers.Add(launcher);
			// Show creates the window on the test thread, so the menu clicks and log reads below
			// all run on that thread.
			launcher.Show();
			return launcher;
		}

		// Starts the run through the tray menu once the console window is up: process output that
		// came before it would reach the log from another thread.
		EywLauncher StartRun(string config)
		{
			var launcher = Launch(config);
			Click(launcher, "Start");
			return launcher;
		}

		// Writes a file that is removed after the test.
		string WriteFile(string path, string text)
		{
			File.WriteAllText(path, text);
			_files.Add(path);
			return path;
		}

		// The launcher puts a script's path right after its folder as the AppDomain names it.
		static string InLauncherFolder(string name)
		{
			// BaseDirectory is joined without a separator, matching the launcher's own "*** Script
			// Path:" text that the config test expects.
			return AppDomain.CurrentDomain.BaseDirectory + name;
		}

		static string Log(EywLauncher launcher)
		{
			return launcher.Controls["ConsoleLog"].Text;
		}

		static void Click(EywLauncher launcher, string item)
		{
			// If _tray is renamed, GetField returns null and this line throws a
			// NullReferenceException.
			var tray = (NotifyIcon)typeof(EywLauncher).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher);
			// Single throws unless exactly one item has this text, so a missing or doubled item
			// fails here; PerformClick runs the handler synchronously.
			tray.ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == item).PerformClick();
		}

		static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
		{
			var watch = Stopwatch.StartNew();
			// The condition is checked before any pumping, so one already true returns at once.
			// Otherwise it polls every 20 ms and returns false once the limit passes; the default
			// 10000 ms allows about 500 checks.
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > milliseconds)
					return false;
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		static void Pump(int milliseconds)
		{
			// A condition that never holds turns WaitFor into a timed wait that keeps pumping
			// messages.
			WaitFor(() => false, milliseconds);
		}

		static bool Alive(int processId)
		{
			try
			{
				// A zombie has exited but not been reaped; its stat line shows state Z after the
				// name's closing parenthesis, so it counts as dead.
				return !File.ReadAllText("/proc/" + processId + "/stat").Contains(") Z ");
			}
			catch (IOException)
			{
				// A vanished /proc entry means the process is gone.
				return false;
			}
		}

		public void Dispose()
		{
			// The launchers are stopped, not disposed, so that output already on its way still
			// finds their log; a later Quit closes them.
			foreach (var launcher in _launchers.Where(l => !l.IsDisposed))
				Click(launcher, "Stop");
			// Gives the Stop handlers 100 ms of message pumping before the files are removed.
			Pump(100);
			_files.ForEach(File.Delete);
		}

		[Fact]
		public void TheConfigIsLoggedAsItIsRead()
		{
			// Covers every attribute and element kind logged. Autostart is false and Start is
			// never clicked, so nothing runs.
			string log = Log(Launch(@"<Config exitOnGuiClose=""false"" closeOnAnyError=""true"" autostart=""false"" startdelay=""300"">
				<EywProcess path=""/opt/eyw"" mode=""gui"" args=""-v""><Patch path=""a.eywx"" /></EywProcess>
				<EywMobileProcess path=""/opt/eyw""><RadFile path=""b.rad"" /></EywMobileProcess>
				<MetaEywProcess path=""/opt/python"" startdelay=""50""><mainFile path=""c.py"" /></MetaEywProcess>
				<ExtraProcess path=""/bin/true"" argsString=""-x"" />
			</Config>"));

			// Each line is matched with its newline, so a prefix of a longer line cannot pass.
			foreach (string line in new[] { "** Exit on GUI Close: false", "** Exit on Any Error: true", "** Automatic Start: false",
				"** Default Start Delay: 300", "** EywProcess Found:", "*** Process Path: /opt/eyw", "*** Process Mode: gui",
				"*** Process Args: -v", "*** Patch Found:--patch a.eywx", "** EywMobileProcess Found:", "*** GUI File Path: b.rad",
				"** MetaEywProcess Found:", "*** Python Path: /opt/python", "*** Process Start Delay: 50",
				"*** Script Path: " + InLauncherFolder("c.py"), "** ExtraProcess Found:", "*** Process Args: -x", "Starting..." })
				Assert.Contains(line + "\n", log);
		}

		[Fact]
		public void EyesWebProgramsGetTheirArgsAndPatches()
		{
			// The expected text shows each argument in brackets, so "[b c.eywx]" proves the patch
			// path with a space stayed one argument.
			var launcher = StartRun(@"<Config startdelay=""10"">
				<EywProcess path=""" + EyesWeb + @""" mode=""console"" args=""-v""><Patch path=""a.eywx"" /><Patch path=""b c.eywx"" /></EywProcess>
				<EywProcess path=""" + EyesWeb + @""" mode=""gui""><Patch path=""d.eywx"" /></EywProcess>
			</Config>");

			// Waits for the gui process, which is listed second, and then checks the console line
			// already logged.
			Assert.True(WaitFor(() => Log(launcher).Contains("EywGui.exe [--patch] [d.eywx]\n")), Log(launcher));
			Assert.Contains("EywConsole.exe [-v] [--patch] [a.eywx] [--patch] [b c.eywx]\n", Log(launcher));
		}

		[Fact]
		public void TheMobileRuntimeGetsTheRadFiles()
		{
			var launcher = StartRun(@"<Config>
				<EywMobileProcess path=""" + EyesWeb + @"""><RadFile path=""a.rad"" /><RadFile path=""b c.rad"" /></EywMobileProcess>
			</Config>");

			Assert.True(WaitFor(() => Log(launcher).Contains("eyw_mobile_runtime.exe [a.rad] [b c.rad]\n")), Log(launcher));
		}

		[Fact]
		public void ThePythonScriptRunsFromThePathOrTheRegistry()
		{
			string ran = TestFolder + "/python.out";
			_files.Add(ran);
			// Each run appends "ran", so two runs leave "ran\nran\n".
			WriteFile(InLauncherFolder("python.py"), "open(r'" + ran + "', 'a').write('ran\\n')\n");
			string config = @"<Config closeOnAnyError=""false""><MetaEywProcess{0}><mainFile path=""python.py"" /></MetaEywProcess></Config>";

			// First run: the Python folder comes from the config's path attribute.
			StartRun(string.Format(config, @" path=""" + Python + @""""));
			Assert.True(WaitFor(() => File.Exists(ran)));

			// The key is put back as it was: the keys this test makes are deleted again.
			const string keyName = @"SOFTWARE\Python\PythonCore\2.7\InstallPath";
			string missing = null;
			// Walks up the key name one segment at a time while the key is absent. If only
			// SOFTWARE\Python exists, missing ends as SOFTWARE\Python\PythonCore. If the full key
			// exists, missing stays null.
			for (string name = keyName; name != null && Registry.CurrentUser.OpenSubKey(name) == null; name = name.Contains('\\') ? name.Remove(name.LastIndexOf('\\')) : null)
				missing = name;
			var key = Registry.CurrentUser.CreateSubKey(keyName);
			object before = key.GetValue("");
			try
			{
				key.SetValue("", Python + "/");
				// Second run: there is no path attribute, so the interpreter folder has to come
				// from the default value set just above.
				StartRun(string.Format(config, ""));
				Assert.True(WaitFor(() => File.ReadAllText(ran) == "ran\nran\n"));
			}
			finally
			{
				// Three cases: an earlier value is put back; a key that already existed loses only
				// the value set here; otherwise the subtree created from missing downward is
				// deleted.
				if (before != null)
					key.SetValue("", before);
				else if (missing == null)
					key.DeleteValue("");
				else
					Registry.CurrentUser.DeleteSubKeyTree(missing);
			}
		}

		[Fact]
		public void AnExtraProcessRunsWithItsArguments()
		{
			// The $((6 * 7)) expansion printing 42 shows the double-quoted command reached sh
			// intact; the second assertion shows the single-quoted attribute parsed.
			var launcher = StartRun(@"<Config><ExtraProcess path=""/bin/sh"" argsString='-c ""echo $((6 * 7))""'></ExtraProcess></Config>");

			Assert.True(WaitFor(() => Log(launcher).Contains("\n42\n")), Log(launcher));
			Assert.DoesNotContain("Failed to read config file!", Log(launcher));
		}

		[Fact]
		public void ProcessesStartInOrderAfterTheirDelays()
		{
			var watch = Stopwatch.StartNew();
			// Both processes wait the 1500 ms default, so the gui line cannot appear before that
			// much time has passed since the watch started.
			var launcher = StartRun(@"<Config startdelay=""1500"">
				<EywProcess path=""" + EyesWeb + @""" />
				<EywProcess path=""" + EyesWeb + @""" mode=""gui"" />
			</Config>");

			Assert.True(WaitFor(() => Log(launcher).Contains("EywGui.exe\n")), Log(launcher));
			Assert.True(watch.ElapsedMilliseconds >= 1500);
			Assert.True(Log(launcher).IndexOf("EywConsole.exe\n") < Log(launcher).IndexOf("EywGui.exe\n"));

			// A second Start during a run must not start the processes again, so the console line
			// stays single.
			Click(launcher, "Start");
			Pump(500);
			Assert.Single(Regex.Matches(Log(launcher), "EywConsole.exe\n"));

			// The first path does not exist, so the run stops and the second process is never
			// started.
			var broken = StartRun(@"<Config><EywProcess path=""/nowhere"" /><EywProcess path=""" + EyesWeb + @""" /></Config>");
			Assert.Contains("Stopping...\n", Log(broken));
			Pump(500);
			Assert.DoesNotContain("EywConsole.exe", Log(broken));

			Click(launcher, "Stop");
			// A zero delay still starts all three processes in turn.
			var zero = StartRun(@"<Config startdelay=""0"">
				<EywProcess path=""" + EyesWeb + @""" /><EywProcess path=""" + EyesWeb + @""" /><EywProcess path=""" + EyesWeb + @""" mode=""gui"" />
			</Config>");
			Assert.True(WaitFor(() => Log(zero).Contains("EywGui.exe\n")), Log(zero));
		}

		// Starts a script of this test's own that starts a child and prints both process ids.
		EywLauncher LaunchParentAndChild(out int[] processIds)
		{
			// The shell backgrounds sleep, prints its own pid ($$) and the child's ($!), then
			// waits, so both stay alive until killed.
			string script = WriteFile(TestFolder + "/parent.sh", "sleep 300 &\necho \"parent $$ child $!\"\nwait\n");
			var launcher = StartRun(@"<Config><ExtraProcess path=""/bin/sh"" argsString=""" + script + @""" /></Config>");
			Assert.True(WaitFor(() => Log(launcher).Contains("child ")), Log(launcher));
			Match ids = Regex.Match(Log(launcher), @"parent (\d+) child (\d+)");
			processIds = new[] { int.Parse(ids.Groups[1].Value), int.Parse(ids.Groups[2].Value) };
			Assert.True(processIds.All(Alive));
			return launcher;
		}

		[Fact]
		public void StopKillsTheProcessesAndTheirChildren()
		{
			int[] processIds;
			var launcher = LaunchParentAndChild(out processIds);

			Click(launcher, "Stop");
			// The backgrounded sleep must be gone too, so Stop has to reach children as well as
			// the process it started.
			Assert.True(WaitFor(() => !processIds.Any(Alive)));

			Click(launcher, "Start");
			// Start after Stop runs the script again and logs a second "child " line.
			Assert.True(WaitFor(() => Regex.Matches(Log(launcher), "child ").Count == 2), Log(launcher));

			// Stop comes inside the 500 ms delay; the gui process, due after it, must not appear
			// during the next second.
			var delayed = StartRun(@"<Config startdelay=""500""><EywProcess path=""" + EyesWeb + @""" /><EywProcess path=""" + EyesWeb + @""" mode=""gui"" /></Config>");
			Click(delayed, "Stop");
			Pump(1000);
			Assert.DoesNotContain("EywGui.exe", Log(delayed));
		}

		[Fact]
		public void TheConsoleShowsAndItsCloseBoxOnlyHidesIt()
		{
			var launcher = Launch("<Config />");

			Click(launcher, "Show Console");
			Assert.Equal(1, launcher.Opacity);
			Assert.True(launcher.ShowInTaskbar);

			// Closing only hides the form: it stays undisposed, becomes transparent and leaves the
			// taskbar.
			launcher.Close();
			Pump(200);
			Assert.False(launcher.IsDisposed);
			Assert.Equal(0, launcher.Opacity);
			Assert.False(launcher.ShowInTaskbar);
		}

		[Fact]
		public void QuitKillsTheProcessesAndEnds()
		{
			int[] processIds;
			var launcher = LaunchParentAndChild(out processIds);

			Click(launcher, "Quit");
			Assert.True(WaitFor(() => launcher.IsDisposed && !processIds.Any(Alive)));
		}

		[Fact]
		public void TheLauncherReactsToTheExitOfTheMobileRuntimeAndPython()
		{
			var launcher = StartRun(@"<Config startdelay=""10"">
				<EywProcess path=""" + EyesWeb + @""" /><EywMobileProcess path=""" + EyesWeb + @""" />
			</Config>");
			Assert.True(WaitFor(() => Log(launcher).Contains("eyw_mobile_runtime.exe\n")), Log(launcher));
			var processes = (Dictionary<int, Process>)typeof(EywLauncher).GetField("_processes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher);
			int disposedOn = 0;
			// Records the thread the form is disposed on, to check that the exit is handled on the
			// test thread and not on the thread that reported it.
			launcher.Disposed += (sender, e) => disposedOn = Thread.CurrentThread.ManagedThreadId;
			// Killing entry 1 must dispose the launcher, and entry 0 must then exit within 5 s.
			processes[1].Kill();
			Assert.True(WaitFor(() => launcher.IsDisposed));
			Assert.Equal(Thread.CurrentThread.ManagedThreadId, disposedOn);
			Assert.True(processes[0].WaitForExit(5000));

			WriteFile(InLauncherFolder("exit.py"), "pass\n");
			// With closeOnAnyError false, a script that ends at once stops the run but leaves the
			// form open.
			var python = StartRun(@"<Config closeOnAnyError=""false"">
				<MetaEywProcess path=""" + Python + @"""><mainFile path=""exit.py"" /></MetaEywProcess>
			</Config>");
			Assert.True(WaitFor(() => Log(python).Contains("Stopping...\n")));
			Assert.False(python.IsDisposed);
		}

		[Fact]
		public void ABadConfigIsReportedAndStartStartsNothing()
		{
			// This launcher is never shown, but its log can still be read; adding it to the list
			// lets Dispose stop it.
			var missingFile = new EywLauncher(false, TestFolder + "/missing.xml");
			_launchers.Add(missingFile);
			// The second entry has no path, so the whole config counts as bad even though the echo
			// entry is valid.
			foreach (var launcher in new[] { missingFile, Launch(@"<Config><ExtraProcess path=""/bin/echo"" argsString=""started"" /><ExtraProcess argsString=""x"" /></Config>") })
			{
				Assert.Contains("Failed to read config file!\n", Log(launcher));

				string before = Log(launcher);
				Click(launcher, "Start");
				Pump(200);
				// The log must not change, so not even the valid echo runs.
				Assert.Equal(before, Log(launcher));
			}
		}

		[Fact]
		public void ProgramMain_RunsTheConfigAndExitsWhenPythonEnds()
		{
			string written = TestFolder + "/main.out";
			_files.Add(written);
			WriteFile(TestFolder + "/main.py", "open(r'" + written + "', 'w').write('ran')\n");
			string config = WriteFile(TestFolder + "/main.xml", @"<Config autostart=""true""><MetaEywProcess path=""" + Python + @"""><mainFile path=""main.py"" /></MetaEywProcess></Config>");

			// Runs the built program in its own mono process with -c naming the config; autostart
			// starts the script without a click.
			var launcher = Process.Start(new ProcessStartInfo("mono", "EywLauncher.exe -c " + config) { UseShellExecute = false, WorkingDirectory = TestFolder });
			bool exited = launcher.WaitForExit(30000);
			// A hung launcher is killed, and the file check comes first, so a timeout still
			// reports whether the script ran.
			if (!exited)
				launcher.Kill();
			Assert.True(File.Exists(written));
			Assert.True(exited);
		}
	}
}
