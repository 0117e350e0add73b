/*
 * Starts the built server and clients under mono as child processes and collects their output for
 * the tests. All of them get the same fresh TMPDIR, so the queues of the Msmq stub, which are
 * folders under the temp path, are shared between the processes and deleted with that folder on
 * Dispose. The constructor runs the programs in a fixed order. Before ending each client, it waits
 * for the server to print the expected message counts, and it slices the server output per phase.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// A program started under mono from its build folder, with its queues under the run's own TMPDIR.
	/// </summary>
	public class Program
	{
		readonly Process process;
		readonly StringBuilder output = new StringBuilder();
		public bool WaitedForEnter, Ended;

		public Program(string folder, string file, string args, string queues)
		{
			// Standard input is redirected so that End can press Enter by writing an empty line;
			// output lines are gathered asynchronously under a lock.
			ProcessStartInfo info = new ProcessStartInfo("mono", file + " " + args) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
			info.EnvironmentVariables["TMPDIR"] = queues;
			process = Process.Start(info);
			process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
		}

		public string Output { get { lock (output) return output.ToString(); } }

		public void WaitFor(Func<string, bool> done)
		{
			// At most 600 checks 100 ms apart, about one minute; if the condition never holds, it
			// returns without failing and leaves the gap to the tests.
			for (int i = 0; i < 600 && !done(Output); i++)
				Thread.Sleep(100);
		}

		public void End()
		{
			// After a half-second pause, a process that is still running counts as waiting for
			// Enter; one that has not exited within ten seconds of the newline is killed and Ended
			// stays false.
			Thread.Sleep(500);
			WaitedForEnter = !process.HasExited;
			process.StandardInput.WriteLine();
			Ended = process.WaitForExit(10000);
			if (!Ended)
				process.Kill();
		}
	}

	/// <summary>
	/// One server run with three clients against it: "client.exe 2"; a copy whose config sends
	/// each message on its own, with no argument; and "client.exe x".
	/// </summary>
	public class Run : IDisposable
	{
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		public static readonly string ClientFolder = Path.Combine(Root, "Client/bin/Debug/net48"), ServerFolder = Path.Combine(Root, "Server/bin/Debug/net48");
		readonly string queues = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		public Program Server, Client, SingleClient, BadClient;
		public string ServerOutput, SingleServerOutput;

		public Run()
		{
			Directory.CreateDirectory(queues);
			Server = new Program(ServerFolder, "server.exe", "", queues);
			Server.WaitFor(o => o.Contains("Press any key to exit a server ..."));
			Client = new Program(ClientFolder, "client.exe", "2", queues);
			// The counts are cumulative over the server's whole output, so the later SingleClient
			// wait looks for 2 and 4.
			Server.WaitFor(o => Count(o, "First message") == 1 && Count(o, "Second message") == 2);
			Client.End();
			ServerOutput = Server.Output;

			string copy = Path.Combine(queues, "client");
			Directory.CreateDirectory(copy);
			foreach (string file in Directory.GetFiles(ClientFolder))
				File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
			string config = Path.Combine(copy, "client.exe.config");
			// Only the copy's config is changed, turning multipleTransactionalMessages from true
			// to false, so the build folder stays as built.
			File.WriteAllText(config, File.ReadAllText(config).Replace("\"multipleTransactionalMessages\" value=\"true\"", "\"multipleTransactionalMessages\" value=\"false\""));
			SingleClient = new Program(copy, "client.exe", "", queues);
			Server.WaitFor(o => Count(o, "First message") == 2 && Count(o, "Second message") == 4);
			SingleClient.End();
			// The text after ServerOutput is what the server printed while SingleClient ran.
			SingleServerOutput = Server.Output.Substring(ServerOutput.Length);

			BadClient = new Program(ClientFolder, "client.exe", "x", queues);
			BadClient.WaitFor(o => o.Contains("FormatException"));
			BadClient.End();
			Server.End();
		}

		/// <summary>
		/// Escaping makes the part match literally, so characters such as $ or . in it are not
		/// treated as patterns.
		/// </summary>
		public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

		public void Dispose() => Directory.Delete(queues, true);
	}
}
