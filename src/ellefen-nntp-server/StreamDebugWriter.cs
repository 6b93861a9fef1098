/*
 * Writes text to a stream and echoes each piece to the console with a "<-- " prefix; every
 * WriteLine overload passes through Write.
 */
using System;
using System.IO;

namespace Oblatra.Nntp {
	public class StreamDebugWriter {
		StreamWriter writer;
		public StreamDebugWriter(Stream stream)	{
			writer = new StreamWriter(stream);
		}
		public void Write(string value) {
			Console.Write("<-- "+value);
			writer.Write(value);
		}
		public void WriteLine(string value) {
			// Appends CRLF explicitly rather than relying on the inner writer's newline.
			Write(value+"\r\n");			
		}
		public void WriteLine() {
			Write("\r\n");
		}
		public void WriteLine(string format, params object[] arg) {
			WriteLine(String.Format(format,arg));
		}
		public bool AutoFlush {
			get { return writer.AutoFlush; }
			set { writer.AutoFlush=value; }
		}
	}
}
