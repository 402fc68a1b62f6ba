// Stand-in for macOS Darwin's Message (an Apple System Log message): the level and text SystemLog writes.
using System;

namespace Darwin
{
	public class Message : IDisposable
	{
		public enum Kind
		{
			Message,
		}

		public Message(Kind kind) { }

		public string Level { get; set; }

		public string Msg { get; set; }

		public void Dispose() { }
	}
}
