using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SecuBat.Tests
{
	/// <summary>
	/// Runs the programs built beside the tests with mono, each in a folder of its own.
	/// </summary>
	public static class TestHelper
	{
		public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string Services = Environment.GetEnvironmentVariable("SERVICES") ?? "/tmp/secubat-services";

		public static string Repo
		{
			get
			{
				string dir = Bin;
				while (!File.Exists(Path.Combine(dir, "SecuBat.slnx")))
					dir = Path.GetDirectoryName(dir.TrimEnd('/'));
				return dir;
			}
		}

		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "secubat-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// A copy of the built programs whose exe's config is its shipped config changed by edit.
		/// </summary>
		public static string CopyApp(string exe, Func<string, string> edit)
		{
			string dir = NewFolder();
			foreach (string file in Directory.GetFiles(Bin))
				File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
			string config = Path.Combine(dir, exe + ".config");
			File.WriteAllText(config, edit(File.ReadAllText(config)));
			return dir;
		}

		public static Process Start(string exe, string workDir, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + Quote(args));
			info.WorkingDirectory = workDir;
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(workDir, "eventlog");
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			return Process.Start(info);
		}

		/// <summary>
		/// Runs exe to its end with input on standard input; returns what it printed.
		/// </summary>
		public static string Run(string exe, string workDir, string input, params string[] args)
		{
			using (Process process = Start(exe, workDir, args))
			{
				Task<string> error = process.StandardError.ReadToEndAsync();
				process.StandardInput.Write(input);
				process.StandardInput.Close();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output + error.Result;
			}
		}

		private static string Quote(string[] args)
		{
			string[] quoted = new string[args.Length];
			for (int i = 0; i < args.Length; i++)
				quoted[i] = "\"" + args[i] + "\"";
			return String.Join(" ", quoted);
		}
	}
}
