using System;
using System.Threading;
using Dormelia.Diagnostics;

namespace Dormelia.Diagnostics.Example
{
	/// <summary>
	/// Traces every line read from standard input. Arguments: [level] [category], level as a
	/// TraceLevel name or number (default Information).
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			TraceLevel level = args.Length > 0 ? (TraceLevel) Enum.Parse(typeof(TraceLevel), args[0], true) : TraceLevel.Information;
			string category = args.Length > 1 ? args[1] : "Example";
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				TraceAgent.Write(line, level, category);
			}
			// The publishers run on background threads; give them time to finish.
			Thread.Sleep(2000);
		}
	}
}
