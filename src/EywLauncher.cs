/*
 * Runs a tray-icon Windows Forms launcher that reads an XML config, builds one Process per process
 * node and starts them one after another. ReadConfigFile walks the Config element and hands each
 * recognized child node to a reader method. That method fills three dictionaries keyed by the same
 * launch index: the Process, its start delay and its kind. Start_Click launches index 0 at once
 * and arms a timer; each On_Timer_elapsed launches the next index and re-arms, with _curProcess
 * shared between them. Child output is appended to a hidden console window, per-kind Exited
 * handlers decide when to Stop, and Stop kills each process together with its WMI-found
 * descendants.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32;
using System.Timers;

namespace EywLauncher
{
	/// <summary>
	/// Kind of a configured process; it picks which Exited handler Start_Click and On_Timer_elapsed
	/// attach at launch.
	/// </summary>
	enum ProcessType
	{
		PROC_TYPE_EYW = 0,
		PROC_TYPE_EYW_MOBILE = 1,
		PROC_TYPE_META_EYW = 2,
		PROC_TYPE_EXT = 3
	}

	/// <summary>
	/// Hidden form that owns the tray menu and the console log; Application.Run drives it, and it
	/// serves as the synchronizing object for process Exited events.
	/// </summary>
	internal class EywLauncher : Form
	{
		const int CTRL_C_EVENT = 0;
		const int CTRL_BREAK_EVENT = 1;
		[DllImport("kernel32.dll")]
		static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);
		//***********************************************************
		bool DEBUG_MODE;
		//***********************************************************
		private System.Windows.Forms.ContextMenu _cm;
		private NotifyIcon _tray;
		/// <summary>
		/// Processes in launch order, keyed 0..n-1 by the count at the time each node was read;
		/// _delays and _processesTypes share these keys.
		/// </summary>
		Dictionary<int, Process> _processes;
		/// <summary>
		/// Milliseconds to wait before launching each index, counted from the previous launch; the
		/// entry for index 0 is never read because that process starts at once.
		/// </summary>
		Dictionary<int, long> _delays;
		Dictionary<int, ProcessType> _processesTypes;
		/// <summary>
		/// True once something has launched; Stop clears it, and the Exited handlers count a
		/// negative exit code as an error only while it is set.
		/// </summary>
		bool _running;
		bool _autoStart;
		string _configFilename;
		/// <summary>
		/// Default per-process start delay from the Config startdelay attribute, used for process
		/// nodes without their own.
		/// </summary>
		long _timerDelay;
		/// <summary>
		/// Timer for the next pending launch; each tick disposes it and creates a fresh one for the
		/// following index.
		/// </summary>
		System.Timers.Timer _timer;

		public EywLauncher(bool isDebug, string configFilename)
		{
			DEBUG_MODE = isDebug;
			_configFilename = configFilename;

			_timerDelay = 1;
			_autoStart = false;
			_running = false;
			_curProcess = 0;
			_exitOnGuiClose = true;
			_closeOnAnyError = true;

			this.InitializeComponent();

			_processes = new Dictionary<int, Process>();
			_delays = new Dictionary<int, long>();
			_processesTypes = new Dictionary<int, ProcessType>();

			// Ties Stop to application exit, so every path through Application.Exit kills the
			// child processes.
			Application.ApplicationExit += new EventHandler(this.Stop_Click);

			if (!ReadConfigFile())
			{
				if (DEBUG_MODE)
					_tray.ShowBalloonTip(250, "Launcher ", "Failed to read config file!", ToolTipIcon.Error);
				AppendTextBox("Failed to read config file!\n");
				// With no processes, Start_Click launches nothing and _running stays false.
				_processes.Clear();

				return;
			}
			if (DEBUG_MODE)
				_tray.ShowBalloonTip(250, "Launcher ", "Starting...", ToolTipIcon.Info);
			AppendTextBox("Starting...\n");
			// Auto start runs the same path as the Start menu item, before the message loop
			// begins.
			if (_autoStart)
				Start_Click(this, new EventArgs());
		}

		/// <summary>
		/// Returns false if the file cannot be opened, has no Config element, or any process node
		/// fails; the caller then discards all processes. Config options match only the exact
		/// lowercase string "true"; any other value sets the option false, and a missing attribute
		/// keeps the constructor default.
		/// </summary>
		private bool ReadConfigFile()
		{
			AppendTextBox("Reading Config File...\n");

			StreamReader s;
			try
			{
				s = new StreamReader(_configFilename);
			}
			catch (Exception e)
			{
				e.ToString();

				return false;
			}

			string configXmlString = s.ReadToEnd();

			using (XmlReader reader = XmlReader.Create(new StringReader(configXmlString)))
			{
				AppendTextBox("* Parsing Options...\n");
				// ReadToFollowing stops on the first Config element anywhere in the document, and
				// its attributes are read while the reader sits on it.
				if (!reader.ReadToFollowing("Config"))
				{
					s.Close();
					return false;
				}

				if (reader.GetAttribute("exitOnGuiClose") != null)
				{
					if(reader.GetAttribute("exitOnGuiClose").Equals("true"))
					{
						_exitOnGuiClose = true;
						AppendTextBox("** Exit on GUI Close: true\n");
					}
					else
					{
						_exitOnGuiClose = false;
						AppendTextBox("** Exit on GUI Close: false\n");
					}
				}

				if (reader.GetAttribute("closeOnAnyError") != null)
				{
					if (reader.GetAttribute("closeOnAnyError").Equals("true"))
					{
						_closeOnAnyError = true;
						AppendTextBox("** Exit on Any Error: true\n");
					}
					else
					{
						_closeOnAnyError = false;
						AppendTextBox("** Exit on Any Error: false\n");
					}
				}

				if (reader.GetAttribute("autostart") != null)
				{
					if (reader.GetAttribute("autostart").Equals("true"))
					{
						AppendTextBox("** Automatic Start: true\n");
						_autoStart = true;
					}
				    else
				    {
					    AppendTextBox("** Automatic Start: false\n");
				    }
				}
				if (reader.GetAttribute("startdelay") != null)
				{
					// A non-numeric startdelay makes Convert.ToInt64 throw FormatException, which
					// is not caught here.
					_timerDelay = Convert.ToInt64(reader.GetAttribute("startdelay"));
					AppendTextBox("** Default Start Delay: " + reader.GetAttribute("startdelay") + "\n");
				}

				AppendTextBox("* Parsing Processes...\n");
				// Unrecognized elements leave status as it was, so they are skipped without error.
				bool status = true;

				// Each node reader consumes its own children with ReadToDescendant and
				// ReadToNextSibling, so this loop does not see Patch, RadFile or mainFile
				// elements.
				while (reader.Read())
				{
					// An end tag has its element's name too; only a start tag begins a node.
					if (reader.NodeType != XmlNodeType.Element)
						continue;
					if (reader.Name.Equals("EywProcess"))
					{
						AppendTextBox("** EywProcess Found:\n");
						status = readEywProcessNode(reader);
					}
					else if (reader.Name.Equals("EywMobileProcess"))
					{
						AppendTextBox("** EywMobileProcess Found:\n");
						status = readEywMobileProcessNode(reader);
					}
					else if (reader.Name.Equals("MetaEywProcess"))
					{
						AppendTextBox("** MetaEywProcess Found:\n");
						status = readMetaEywProcessNode(reader);
					}
					else if (reader.Name.Equals("ExtraProcess"))
					{
						AppendTextBox("** ExtraProcess Found:\n");
						status = readExtraProcessNode(reader);
					}
					if (!status)
					{
						AppendTextBox("** Error Parsing Process Options!\n");
						s.Close();
						return false;
					}
				}
			}
			s.Close();

			return true;
		}

		/// <summary>
		/// Builds an EywGui.exe or EywConsole.exe launch from path, mode and args, adding one
		/// --patch option per Patch child. Example: args="-x" with Patch paths "a.eyw" and "b
		/// c.eyw" gives -x --patch a.eyw --patch "b c.eyw" followed by a trailing space.
		/// </summary>
		bool readEywProcessNode(XmlReader reader)
		{
			string strCmdLine = "";
			string strArgs = "";
			string strPath = "";
			string strExeName = "";

			// The index is taken before anything is added, so the delay and the process land under
			// the same key.
			int processIndex = _processes.Count;

			if (reader.GetAttribute("startdelay") != null)
			{
				AppendTextBox("*** Process Start Delay: " + reader.GetAttribute("startdelay") + "\n");
				_delays.Add(processIndex, Convert.ToInt64(reader.GetAttribute("startdelay")));
			}
			else
			{
				_delays.Add(processIndex, _timerDelay);
			}
			if (reader.GetAttribute("path") != null)
			{
				strPath += reader.GetAttribute("path");
				AppendTextBox("*** Process Path: " + strPath + "\n");
				// A trailing backslash is ensured so the executable name can be appended directly.
				if (!strPath.EndsWith("\\"))
				{
					strPath += "\\";
				}
			}
			if (reader.GetAttribute("mode") != null)
			{
				AppendTextBox("*** Process Mode: " + reader.GetAttribute("mode") + "\n");
				// Only the exact value "gui" selects the GUI executable; any other mode falls to
				// the console one, as does a missing mode below.
				if (reader.GetAttribute("mode").Equals("gui"))
				{
					strExeName = "EywGui.exe";
				}
				else 
				{
					strExeName = "EywConsole.exe";
				}
			}
			if (reader.GetAttribute("args") != null)
			{
				strArgs += reader.GetAttribute("args");
				AppendTextBox("*** Process Args: " + strArgs + "\n");
			}

			if (strExeName.Equals(""))
				strExeName = "EywConsole.exe";
			if (strPath.Equals(""))
				strPath = "C:\\Program Files (x86)\\EyesWeb 5.5.0\\";

			strCmdLine = strPath + strExeName;

			var status = reader.ReadToDescendant("Patch");
			// A command line containing spaces is wrapped in double quotes, as happens with the
			// default install path.
			if (strCmdLine.Contains(" "))
			{
				strCmdLine = "\"" + strCmdLine;
				strCmdLine += "\"";
			}
			// Separating space before the first --patch option, added only when args were given.
			if (strArgs != "")
				strArgs += " ";
			while (status)
			{
				AppendTextBox("*** Patch Found:");
				string patchArgsString = "";

				if (reader.GetAttribute("path") != null)
				{
					patchArgsString += "--patch ";
					if (reader.GetAttribute("path").Contains(" "))
						patchArgsString += "\"";
					patchArgsString += reader.GetAttribute("path");
					if (reader.GetAttribute("path").Contains(" "))
						patchArgsString += "\"";
					AppendTextBox(patchArgsString + "\n");
					patchArgsString += " ";
				}

				if (!patchArgsString.Equals(""))
				{
					strArgs += patchArgsString;
				}

				status = reader.ReadToNextSibling("Patch");
			}

			// Always true here, since strPath and strExeName both have defaults.
			if (!strCmdLine.Equals(""))
			{
				ProcessStartInfo processInfo = new ProcessStartInfo(strCmdLine, strArgs);
				// UseShellExecute must be false for output redirection, which the launch code
				// reads asynchronously with BeginOutputReadLine and BeginErrorReadLine.
				processInfo.UseShellExecute = false;
				processInfo.ErrorDialog = false;
				processInfo.CreateNoWindow = true;
				processInfo.RedirectStandardError = true;
				processInfo.RedirectStandardInput = false;
				processInfo.RedirectStandardOutput = true;
				Process process = new Process();
				// Exited is raised only with EnableRaisingEvents set; the per-kind handlers depend
				// on it.
				process.EnableRaisingEvents = true;
				process.StartInfo = processInfo;
				try
				{
					// Dictionary.Add throws on a duplicate key, which turns into a parse failure
					// for the whole config.
					_processes.Add(processIndex, process);
					_processesTypes.Add(processIndex, ProcessType.PROC_TYPE_EYW);
				}
				catch (Exception ex)
				{
					ex.ToString();
					return false;
				}
			}
			else 
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds an eyw_mobile_runtime.exe launch whose arguments are the RadFile paths, each
		/// padded with spaces. Example: RadFile paths "a.rad" and "b c.rad" give the argument
		/// string " a.rad  "b c.rad" ".
		/// </summary>
		bool readEywMobileProcessNode(XmlReader reader)
		{
			string strCmdLine = "";
			string strArgs = "";
			string strPath = "";

			int processIndex = _processes.Count;

			if (reader.GetAttribute("startdelay") != null)
			{
				AppendTextBox("*** Process Start Delay: " + reader.GetAttribute("startdelay") + "\n");
				_delays.Add(processIndex, Convert.ToInt64(reader.GetAttribute("startdelay")));
			}
			else
			{
				_delays.Add(processIndex, _timerDelay);
			}
			if (reader.GetAttribute("path") != null)
			{
				strPath += reader.GetAttribute("path");
				AppendTextBox("*** Process Path: " + strPath + "\n");
				if (!strPath.EndsWith("\\"))
				{
					strPath += "\\";
				}
			}

			if (strPath.Equals(""))
				strPath = "C:\\Program Files (x86)\\EyesWeb 5.5.0\\";
			strCmdLine = strPath + "eyw_mobile_runtime.exe";
			if (strCmdLine.Contains(" "))
			{
				strCmdLine = "\"" + strCmdLine;
				strCmdLine += "\"";
			}

			var status = reader.ReadToDescendant("RadFile");

			while (status)
			{
				string guiPatchArgsString = "";
				if (reader.GetAttribute("path") != null)
				{
					guiPatchArgsString += " ";
					if (reader.GetAttribute("path").Contains(" "))
						guiPatchArgsString += "\"";
					guiPatchArgsString += reader.GetAttribute("path");
					if (reader.GetAttribute("path").Contains(" "))
						guiPatchArgsString += "\"";
					AppendTextBox("*** GUI File Path: " + reader.GetAttribute("path") + "\n");
					guiPatchArgsString += " ";
				}

				if (!guiPatchArgsString.Equals(""))
				{
					strArgs += guiPatchArgsString;
				}

				status = reader.ReadToNextSibling("RadFile");
			}

			if (!strCmdLine.Equals(""))
			{
				ProcessStartInfo processInfo = new ProcessStartInfo(strCmdLine, strArgs);
				processInfo.UseShellExecute = false;
				processInfo.ErrorDialog = false;
				processInfo.CreateNoWindow = true;
				processInfo.RedirectStandardError = true;
				processInfo.RedirectStandardInput = false;
				processInfo.RedirectStandardOutput = true;
				Process process = new Process();
				process.EnableRaisingEvents = true;
				process.StartInfo = processInfo;
				try
				{
					// Types are added before the process here, the reverse of the other readers;
					// the keys are the same either way.
					_processesTypes.Add(processIndex, ProcessType.PROC_TYPE_EYW_MOBILE);
					_processes.Add(processIndex, process);
				}
				catch (Exception ex)
				{
					ex.ToString();
					return false;
				}
			}
			else 
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds a python.exe launch running the mainFile scripts; the interpreter directory comes
		/// from the path attribute or else ReadRegKey, and the node fails if neither yields a
		/// directory.
		/// </summary>
		bool readMetaEywProcessNode(XmlReader reader)
		{
			string strCmdLine = "";
			string strArgs = "";
			string strPath = "";

			int processIndex = _processes.Count;

			if (reader.GetAttribute("startdelay") != null)
			{
				AppendTextBox("*** Process Start Delay: " + reader.GetAttribute("startdelay") + "\n");
				_delays.Add(processIndex, Convert.ToInt64(reader.GetAttribute("startdelay")));
			}
			else
			{
				_delays.Add(processIndex, _timerDelay);
			}
			if (reader.GetAttribute("path") != null)
			{
				strPath += reader.GetAttribute("path");
				AppendTextBox("*** Python Path: " + strPath + "\n");
				if (!strPath.EndsWith("\\"))
				{
					strPath += "\\";
				}
			}

			if (strPath.Equals(""))
				strPath = ReadRegKey();

			if (!strPath.Equals(""))
				strCmdLine = strPath + "python.exe";
			if (strCmdLine.Contains(" "))
			{
				strCmdLine = "\"" + strCmdLine;
				strCmdLine += "\"";
			}

			var status = reader.ReadToDescendant("mainFile");

			while (status)
			{
				string scriptArgsString = "";
				if (reader.GetAttribute("path") != null)
				{
					scriptArgsString += reader.GetAttribute("path");

					// Leading backslashes are stripped first, then leading slashes, so a path such
					// as "\scripts\main.py" becomes relative and resolves to the launcher's base
					// directory followed by scripts\main.py.
					while (scriptArgsString.StartsWith("\\"))
					{
						scriptArgsString = scriptArgsString.Remove(0, 1);
					}
					while (scriptArgsString.StartsWith("/"))
					{
						scriptArgsString = scriptArgsString.Remove(0, 1);
					}
					if (!Path.IsPathRooted(scriptArgsString))
					{
						scriptArgsString = AppDomain.CurrentDomain.BaseDirectory + scriptArgsString;
					}

					if (scriptArgsString.Contains(" "))
					{
						scriptArgsString = scriptArgsString.Insert(0, "\"");
						scriptArgsString += "\"";
					}
					AppendTextBox("*** Script Path: " + scriptArgsString + "\n");
				}

				// A path that strips down to nothing resolves to the bare base directory and is
				// dropped.
				if (!scriptArgsString.Equals(AppDomain.CurrentDomain.BaseDirectory))
				{
					strArgs += scriptArgsString;
				}

				status = reader.ReadToNextSibling("mainFile");
			}

			if (!strCmdLine.Equals(""))
			{
				ProcessStartInfo processInfo = new ProcessStartInfo(strCmdLine, strArgs);
				processInfo.UseShellExecute = false;
				processInfo.ErrorDialog = false;
				// In debug mode the interpreter's console window is shown; otherwise it runs
				// without one.
				if (DEBUG_MODE)
					processInfo.CreateNoWindow = false;
				else
					processInfo.CreateNoWindow = true;
				processInfo.RedirectStandardError = true;
				processInfo.RedirectStandardInput = false;
				processInfo.RedirectStandardOutput = false;
				Process process = new Process();
				process.EnableRaisingEvents = true;
				process.StartInfo = processInfo;
				try
				{
					_processes.Add(processIndex, process);
					_processesTypes.Add(processIndex, ProcessType.PROC_TYPE_META_EYW);
				}
				catch (Exception ex)
				{
					ex.ToString();
					return false;
				}
			}
			else 
			{
				return false;
			}
			return true;
		}

		bool readExtraProcessNode(XmlReader reader)
		{
			string strCmdLine = "";
			string strArgs = "";

			int processIndex = _processes.Count;

			if (reader.GetAttribute("startdelay") != null)
			{
				AppendTextBox("*** Process Start Delay: " + reader.GetAttribute("startdelay") + "\n");
				_delays.Add(processIndex, Convert.ToInt64(reader.GetAttribute("startdelay")));
			}
			else
			{
				_delays.Add(processIndex, _timerDelay);
			}

			// The path goes to ProcessStartInfo as it is, unquoted, even with spaces; without a path
			// the node fails parsing.
			if (reader.GetAttribute("path") != null)
			{
				AppendTextBox("*** Python Path: " + reader.GetAttribute("path") + "\n");
				strCmdLine += reader.GetAttribute("path");
			}
			// argsString is passed through verbatim, with no quoting added.
			if (reader.GetAttribute("argsString") != null)
			{
				AppendTextBox("*** Process Args: " + reader.GetAttribute("argsString") + "\n");
				strArgs += reader.GetAttribute("argsString");
			}

			if (!strCmdLine.Equals(""))
			{
				ProcessStartInfo processInfo = new ProcessStartInfo(strCmdLine, strArgs);
				processInfo.UseShellExecute = false;
				processInfo.ErrorDialog = false;
				processInfo.CreateNoWindow = true;
				processInfo.RedirectStandardError = true;
				processInfo.RedirectStandardInput = false;
				processInfo.RedirectStandardOutput = true;
				Process process = new Process();
				process.EnableRaisingEvents = true;
				process.StartInfo = processInfo;
				try 
				{
					_processes.Add(processIndex, process);
					_processesTypes.Add(processIndex, ProcessType.PROC_TYPE_EXT);
				}
				catch (Exception ex)
				{
					ex.ToString();
					return false;
				}
			}
			else 
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns a directory for python.exe: the first value under the current user's Python 2.7
		/// InstallPath key, else one of two fixed folders that contain python.exe, else an empty
		/// string. A key with no values makes valueNames[0] throw, which is caught so the fixed
		/// folders are tried.
		/// </summary>
		private string ReadRegKey()
		{
			RegistryKey key = Registry.CurrentUser;
			RegistryKey subKey = key.OpenSubKey("SOFTWARE\\Python\\PythonCore\\2.7\\InstallPath");
			if (subKey != null)
			{
				try
				{
					string[] valueNames = subKey.GetValueNames();
					return (string)subKey.GetValue(valueNames[0]);
				}
				catch (Exception ex)
				{
						ex.ToString();
				}
				finally
				{
					// Runs on both the return path and the exception path.
					subKey.Close();
				}
			}

			if (File.Exists("C:\\Program Files (x86)\\EyesWeb 5.5.0\\python\\python.exe"))
				return "C:\\Program Files (x86)\\EyesWeb 5.5.0\\python\\";
			if (File.Exists("C:\\python27\\python.exe"))
				return "C:\\python27\\";

			return "";
		}

		/// <summary>
		/// Stop runs here and again through the ApplicationExit subscription made in the
		/// constructor.
		/// </summary>
		public void Close_Click(object sender, EventArgs e)
		{
			if (_running)
			{
				Stop();
			}
			Application.Exit();
		}
		/// <summary>
		/// The form is only made opaque and put in the taskbar; Close_Console reverses both.
		/// </summary>
		public void Show_Console(object sender, EventArgs e)
		{
			Opacity = 1;
			ShowInTaskbar = true;
		}

		public void Close_Console(object sender, EventArgs e)
		{
			Opacity = 0;
			ShowInTaskbar = false;
		}

		/// <summary>
		/// Launches index 0 immediately, then arms the timer for index 1 with that index's own
		/// delay; the rest chain from On_Timer_elapsed. A launch failure stops everything, and a
		/// second Start while running only shows a balloon.
		/// </summary>
		private void Start_Click(object sender, EventArgs e)
		{
			if (_running)
			{
				_tray.ShowBalloonTip(250, "Launcher ", "System Already Running!", ToolTipIcon.Info);
				return;
			}
			_curProcess = 0;

			if(_processes.Count > 0) 
			{
				Process process = _processes[0];
				// Raises Exited on the form's UI thread, so the handlers can use the tray and call
				// Stop there.
				process.SynchronizingObject = this;

				switch (_processesTypes[0]) 
				{
				case ProcessType.PROC_TYPE_EYW:
					process.Exited += new EventHandler(this.EywProcessExited);
					break;
				case ProcessType.PROC_TYPE_EYW_MOBILE:
					process.Exited += new EventHandler(this.EywMobileProcessExited);
					break;
				case ProcessType.PROC_TYPE_META_EYW:
					process.Exited += new EventHandler(this.MetaEywProcessExited);
					break;
				case ProcessType.PROC_TYPE_EXT:
					process.Exited += new EventHandler(this.ExtraProcessExited);
					break;
				}
				
				try
				{
					process.Start();
				}
				catch (Exception ex)
				{
					_tray.ShowBalloonTip(250, "Launcher ", "Failed to launch 1st Process: " + ex.ToString(), ToolTipIcon.Error);
					Stop();
					return;
				}
				try
				{
					// A failure to hook the output only warns in debug mode; the process keeps
					// running.
					process.OutputDataReceived += new DataReceivedEventHandler(NewStandardOutput);
					process.ErrorDataReceived += new DataReceivedEventHandler(NewStandardError);
					process.BeginOutputReadLine();
					process.BeginErrorReadLine();
				}
				catch (Exception ex)
				{
					if (DEBUG_MODE)
						_tray.ShowBalloonTip(250, "Launcher ", "Failed to connect To EyesWeb standard output: " + ex.ToString(), ToolTipIcon.Warning);
				}
				_curProcess++;
			}

			if (DEBUG_MODE)
				_tray.ShowBalloonTip(250, "Launcher ", "Patches launched", ToolTipIcon.Info);
			if (_processes.Count > _curProcess) 
			{
				// Each later process waits its own delay in milliseconds, counted from the
				// previous launch. A zero or negative delay waits 1 ms, the least the Timer takes.
				_timer = new System.Timers.Timer(Math.Max(_delays[_curProcess], 1));
				_timer.Elapsed += new ElapsedEventHandler(On_Timer_elapsed);
				
				_timer.Start();
			}
			// _running stays false when no process is configured.
			if (_processes.Count > 0)
				_running	=	true;
		}

		/// <summary>
		/// Runs on a thread-pool thread because the timer has no SynchronizingObject, which is why
		/// AppendTextBox marshals through Invoke. Example: delays 0, 1000 and 2500 for three
		/// processes start them at 0 ms, about 1000 ms and about 3500 ms after Start.
		/// </summary>
		private void On_Timer_elapsed(System.Object source, System.Timers.ElapsedEventArgs e) 
		{
			// The old timer is stopped, unhooked and disposed before a new one is made, so only
			// the new timer can fire next.
			_timer.Stop();
			_timer.Elapsed -= new ElapsedEventHandler(On_Timer_elapsed);
			_timer.Close();

			if(_processes.Count > _curProcess) 
			{
				Process process = _processes[_curProcess];
				process.SynchronizingObject = this;

				switch (_processesTypes[_curProcess]) 
				{
				case ProcessType.PROC_TYPE_EYW:
					process.Exited += new EventHandler(this.EywProcessExited);
					break;
				case ProcessType.PROC_TYPE_EYW_MOBILE:
					process.Exited += new EventHandler(this.EywMobileProcessExited);
					break;
				case ProcessType.PROC_TYPE_META_EYW:
					process.Exited += new EventHandler(this.MetaEywProcessExited);
					break;
				case ProcessType.PROC_TYPE_EXT:
					process.Exited += new EventHandler(this.ExtraProcessExited);
					break;
				}
				
				try
				{
					process.Start();
				}
				catch (Exception ex)
				{
					// As with the first launch, a failure stops every process and ends the chain,
					// since no new timer is armed.
					_tray.ShowBalloonTip(250, "Launcher ", "Failed to launch " + _curProcess.ToString() + "th Process: " + ex.ToString(), ToolTipIcon.Error);
					Stop();
					return;
				}
				try
				{
					process.OutputDataReceived += new DataReceivedEventHandler(NewStandardOutput);
					process.ErrorDataReceived += new DataReceivedEventHandler(NewStandardError);
					process.BeginOutputReadLine();
					process.BeginErrorReadLine();
				}
				catch (Exception ex)
				{
					_tray.ShowBalloonTip(250, "Launcher ", "Failed to connect To EyesWeb standard output: " + ex.ToString(), ToolTipIcon.Warning);
				}
				_curProcess++;
			}
			if (DEBUG_MODE)
				_tray.ShowBalloonTip(250, "Launcher ", "Patches launched", ToolTipIcon.Info);
			_running = true;
			// Re-arms for the following index; after the last one no timer is created and the
			// chain ends.
			if (_processes.Count > _curProcess) 
			{
				_timer = new System.Timers.Timer(Math.Max(_delays[_curProcess], 1));
				_timer.Elapsed += new ElapsedEventHandler(On_Timer_elapsed);
				
				_timer.Start();
			}
		}

		private void Stop_Click(object sender, EventArgs e)
		{
			Stop();
		}

		/// <summary>
		/// Detaches every handler first so the kills below do not re-enter Stop through the Exited
		/// handlers, then kills each process's descendants before the process itself. A process
		/// that was never started throws on CancelOutputRead and on Id; the catches skip it and
		/// continue.
		/// </summary>
		private void Stop() 
		{
			AppendTextBox("Stopping...\n");
			// A start delay still pending would launch the next process after the stop.
			if (_timer != null)
				_timer.Stop();
			foreach (KeyValuePair<int, Process> kvp in _processes) 
			{
				try
				{
					kvp.Value.Exited -= new EventHandler(this.EywProcessExited);
					kvp.Value.Exited -= new EventHandler(this.EywMobileProcessExited);
					kvp.Value.Exited -= new EventHandler(this.MetaEywProcessExited);
					kvp.Value.Exited -= new EventHandler(this.ExtraProcessExited);
					kvp.Value.OutputDataReceived -= new DataReceivedEventHandler(NewStandardOutput);
					kvp.Value.ErrorDataReceived -= new DataReceivedEventHandler(NewStandardError);
					kvp.Value.CancelOutputRead();
					kvp.Value.CancelErrorRead();
				}
				catch (Exception ex)
				{
					ex.ToString();
				}
				try
				{
					KillAllChildrenProcesses((uint)kvp.Value.Id);
					if (!kvp.Value.HasExited)
					{
						kvp.Value.Kill();
					}
				}
				catch (Exception ex)
				{
					ex.ToString();
				}
			}
			// Cleared even if some kills failed.
			_running = false;
			
			return;
		}

		private static void KillAllChildrenProcesses(uint parentProcessId)
		{
			// This is a recursive, depth-first WMI walk. The launcher's own PID is excluded so it
			// never kills itself. A child that has exited since the query is skipped; other errors
			// propagate to Stop's catch and end the rest of that tree.
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ParentProcessId=" + parentProcessId);
			ManagementObjectCollection collection = searcher.Get();
			if (collection.Count > 0)
			{
				foreach (var item in collection)
				{
					uint childProcessId = (uint)item["ProcessId"];
					if ((int)childProcessId != Process.GetCurrentProcess().Id)
					{
						KillAllChildrenProcesses(childProcessId);
						try
						{
							Process childProcess = Process.GetProcessById((int)childProcessId);
							childProcess.Kill();
						}
						catch (ArgumentException)
						{
						}
					}
				}
			}
			collection.Dispose();
			searcher.Dispose();
		}

		/// <summary>
		/// Set from Config's exitOnGuiClose; read only by EywMobileProcessExited.
		/// </summary>
		private bool	_exitOnGuiClose;
		/// <summary>
		/// Set from Config's closeOnAnyError; decides whether an error exit also quits the
		/// launcher.
		/// </summary>
		private bool	_closeOnAnyError;

		/// <summary>
		/// Only a negative exit code while running counts as abnormal; Windows exit codes at or
		/// above 0x80000000, such as NTSTATUS failure codes, read as negative here. A normal exit
		/// leaves the other processes running.
		/// </summary>
		public void EywProcessExited(Object sender, System.EventArgs e)
		{
			Process processSender = (Process)sender;
			int	exitCode = processSender.ExitCode;

			if (_running && exitCode < 0) 
			{
				_tray.ShowBalloonTip(250, "Launcher ", "Eyw Process stopped abnormally!", ToolTipIcon.Error);
				Stop();
				if(_closeOnAnyError)
					Application.Exit();
			}
		}

		/// <summary>
		/// Same rule as EywProcessExited, for processes built from ExtraProcess nodes.
		/// </summary>
		public void ExtraProcessExited(Object sender, System.EventArgs e)
		{
			Process processSender = (Process)sender;
			int	exitCode = processSender.ExitCode;

			if (_running && exitCode < 0) 
			{
				_tray.ShowBalloonTip(250, "Launcher ", "Extra Process stopped abnormally!", ToolTipIcon.Error);
				Stop();
				if(_closeOnAnyError)
					Application.Exit();
			}
		}

		/// <summary>
		/// With exitOnGuiClose set, any exit of this process, normal or not, stops everything and
		/// quits the launcher, even after an abnormal exit already did so above.
		/// </summary>
		public void EywMobileProcessExited(Object sender, System.EventArgs e)
		{
			Process processSender = (Process)sender;
			int	exitCode = processSender.ExitCode;

			if (_running && exitCode < 0) 
			{
				_tray.ShowBalloonTip(250, "Launcher ", "Eyw Mobile Process stopped abnormally!", ToolTipIcon.Info);
				Stop();
				if(_closeOnAnyError)
					Application.Exit();
			}
			if (_exitOnGuiClose)
			{
				Stop();
				Application.Exit();
			}
		}

		/// <summary>
		/// Unlike the other kinds, any exit stops all processes; the exit code only decides the
		/// balloon, and closeOnAnyError then quits regardless of that code.
		/// </summary>
		public void MetaEywProcessExited(Object sender, System.EventArgs e)
		{
			Process processSender = (Process)sender;
			int	exitCode = processSender.ExitCode;

			if (_running && exitCode < 0) 
			{
				_tray.ShowBalloonTip(250, "Launcher ", "Meta Eyw Process stopped abnormally!", ToolTipIcon.Error);
			}
			Stop();
			if (_closeOnAnyError)
				Application.Exit();
		}

		/// <summary>
		/// Marshals to the UI thread when called from timer or process output threads; Invoke
		/// blocks until the text is appended. Moving SelectionStart to the end keeps the caret on
		/// the newest text.
		/// </summary>
		public void AppendTextBox(string value)
		{
			if (InvokeRequired)
			{
				this.Invoke(new Action<string>(AppendTextBox), new object[] { value });
				return;
			}
			ConsoleLog.Text += value;
			ConsoleLog.SelectionStart = ConsoleLog.Text.Length;
		}

		/// <summary>
		/// At end of stream Data is null, and null plus "\n" appends just an empty line.
		/// </summary>
		public void NewStandardOutput(Object sendingProcess, DataReceivedEventArgs outLine)			
		{
			try
			{
				AppendTextBox(outLine.Data + "\n");
			}
			catch (Exception ex)
			{
				_tray.ShowBalloonTip(250, "Launcher ", ex.ToString(), ToolTipIcon.Error);
			}
		}

		/// <summary>
		/// Error lines go to the same log as output, with no marker to tell them apart.
		/// </summary>
		public void NewStandardError(Object sendingProcess, DataReceivedEventArgs outLine)			
		{
			try
			{
				AppendTextBox(outLine.Data + "\n");
			}
			catch (Exception ex)
			{
				_tray.ShowBalloonTip(250, "Launcher ", ex.ToString(), ToolTipIcon.Error);
			}
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.RichTextBox ConsoleLog;
		private MenuItem startMenuItem;
		private MenuItem showConsoleMenuItem;
		private MenuItem quitMenuItem;
		private MenuItem stopMenuItem;
		/// <summary>
		/// Index of the next process to launch; Start_Click resets it to 0 and each launch
		/// increments it.
		/// </summary>
		private int _curProcess;

		/// <summary>
		/// Icons load from resources under the current working directory, so that directory must
		/// hold trayIcon.ico and appIcon.ico. The form starts transparent and out of the taskbar,
		/// leaving the tray menu as the way to drive the launcher.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._cm = new ContextMenu();
			this.startMenuItem = new MenuItem();
			this.stopMenuItem = new MenuItem();
			this.showConsoleMenuItem = new MenuItem();
			this.quitMenuItem = new MenuItem();
			this._tray = new NotifyIcon(this.components);
			this.ConsoleLog = new System.Windows.Forms.RichTextBox();
			this.SuspendLayout();
			// 
			// _cm
			// 
			this._cm.MenuItems.AddRange(new MenuItem[] 
										{	this.startMenuItem, 
											this.stopMenuItem, 
											this.showConsoleMenuItem,
											this.quitMenuItem
										});
			// 
			// startMenuItem
			// 
			this.startMenuItem.Index = 0;
			this.startMenuItem.Text = "Start";
			this.startMenuItem.Click += new System.EventHandler(Start_Click);
			// 
			// stopMenuItem
			// 
			this.stopMenuItem.Index = 1;
			this.stopMenuItem.Text = "Stop";
			this.stopMenuItem.Click += new System.EventHandler(Stop_Click);
			// 
			// showConsoleMenuItem
			// 
			this.showConsoleMenuItem.Index = 2;
			this.showConsoleMenuItem.Text = "Show Console";
			this.showConsoleMenuItem.Click += new System.EventHandler(Show_Console);
			// 
			// quitMenuItem
			// 
			this.quitMenuItem.Index = 3;
			this.quitMenuItem.Text = "Quit";
			this.quitMenuItem.Click += new System.EventHandler(Close_Click);
			// 
			// _tray
			//
			this._tray.ContextMenu = this._cm;
			this._tray.Icon = new System.Drawing.Icon(Directory.GetCurrentDirectory() + @"\resources\" + @"trayIcon.ico");
			this._tray.Visible = true;
			// 
			// ConsoleLog
			// 
			this.ConsoleLog.BackColor = SystemColors.MenuText;
			this.ConsoleLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ConsoleLog.ForeColor = SystemColors.Window;
			this.ConsoleLog.Location = new System.Drawing.Point(0, 0);
			this.ConsoleLog.Name = "ConsoleLog";
			this.ConsoleLog.ReadOnly = true;
			this.ConsoleLog.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
			this.ConsoleLog.Size = new System.Drawing.Size(1004, 448);
			this.ConsoleLog.TabIndex = 0;
			this.ConsoleLog.Text = "";
			// 
			// Console - Form
			// 
			this.Icon = new System.Drawing.Icon(Directory.GetCurrentDirectory() + @"\resources\" + @"appIcon.ico");
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(1004, 448);
			this.Controls.Add(this.ConsoleLog);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "Launcher";
			this.Opacity = 0;
			this.ShowInTaskbar = false;
			this.Text = "Console";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Closing the window by the user only hides it; shutdown and Application.Exit really close
		/// it, after hiding and disposing the tray icon so none is left in the tray.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (e.CloseReason == CloseReason.WindowsShutDown) 
			{
				_running = false;
				_tray.Visible = false;
				_tray.Icon.Dispose();

				return;
			}
			if(e.CloseReason == CloseReason.ApplicationExitCall) 
			{
				_running = false;
				_tray.Visible = false;
				_tray.Icon.Dispose();

				return;
			}

			ShowInTaskbar = false;
			Opacity = 0;
			e.Cancel = true;
		}
	}

	class Program
	{
		/// <summary>
		/// Accepts -d or -D for debug and -c or -C followed by a config path; unknown arguments are
		/// ignored and a later -c overrides an earlier one. The value after -c is also checked as a
		/// flag on the next pass, and a trailing -c with no value keeps Resources\settings.ini.
		/// </summary>
		static void Main(string[] args)
		{
			string configFilename = "Resources\\settings.ini";
			bool debugMode = false;

			for(int i = 0; i < args.Length; i++)
			{
				switch(args[i])
				{
				// Debug Mode
				case "-D":
				case "-d":
					debugMode = true;
					break;

				// Config file name/path
				case "-C":
				case "-c":
					if (i + 1 < args.Length)
						configFilename = args[i + 1];
					break;
				}
			}

			Application.Run(new EywLauncher(debugMode, configFilename));
		}
	}

	public delegate void CloseDelegate();
}
