/*
 * Writes tab-indented debug lines to standard output, one tab per nesting level, flushing after
 * each message.
 */
using System;

namespace DormeNex.SDS2 {
	class StandardOutLogger : IDebugLogger {
		int depth;

		public StandardOutLogger() {
			depth = 0;
		}

		public void IncreaseDepth() {
			depth++;
		}
		public void DecreaseDepth() {
			depth--;
			// Extra DecreaseDepth calls leave depth at zero.
			if (depth < 0) depth = 0;
		}
		public void Log(String message) {
			for (int c = 0; c < depth; c++) Console.Out.Write("\t");
			Console.Out.Write(message);
			Console.Out.Write("\n");
			Console.Out.Flush();
		}
	}
}
