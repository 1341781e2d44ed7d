/*
 * Writes debug messages to a file, each indented with one tab per nesting level set by
 * IncreaseDepth and DecreaseDepth.
 */
using System;
using System.IO;
namespace DormeNex.SDS2 {
	class DebugFileLogger : IDebugLogger {
		int depth;
		StreamWriter writer;

		public DebugFileLogger(String filename) {
			depth = 0;
			writer = new StreamWriter(filename);
		}

		public void IncreaseDepth() {
			depth++;
		}
		public void DecreaseDepth() {
			depth--;
			if (depth < 0) depth = 0;
		}
		public void Log(String message) {
			for (int c = 0; c < depth; c++) writer.Write("\t");
			writer.Write(message);
			writer.Write("\n");
			// Flushes every message to the file as soon as it is logged.
			writer.Flush();
		}
	}
}
