// Stand-in for macOS Darwin's SystemLog (an Apple System Log client): no system log here; each
// message the filter lets through is written to standard error as "facility[ident] level: text".
using System;

namespace Darwin
{
	public class SystemLog : IDisposable
	{
		[Flags]
		public enum Option
		{
		}

		int filter = 255;

		public SystemLog(string ident, string facility, Option options = 0)
		{
			Ident = ident;
			Facility = facility;
		}

		internal string Ident { get; private set; }

		internal string Facility { get; private set; }

		public int SetFilter(int level)
		{
			var previous = filter;
			filter = level;
			return previous;
		}

		public int Log(Message msg)
		{
			if (filter != 0)
				Console.Error.WriteLine("{0}[{1}] {2}: {3}", Facility, Ident, msg.Level, msg.Msg);
			return 0;
		}

		public void Dispose() { }
	}
}
