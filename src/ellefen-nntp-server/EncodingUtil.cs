/*
 * Returns a message's header values, but any value holding a character above 127 comes back as a
 * UTF-8 Base64 encoded word; plain ASCII passes through unchanged.
 */
using System;
using System.Text;

namespace Oblatra.Nntp
{
	public class EncodingUtil
	{
		private Message message;
		public EncodingUtil(Message message)
		{
			this.message=message;
		}
		public string this[string name] {
			get {
				string val = message[name];
				for (int i=0;i<val.Length;i++) if (val[i]>127) return ToUtf8B(val);
				return val;
			}
		}
		public static string ToUtf8B(string value) {
			byte[] b = Encoding.UTF8.GetBytes(value);
			string s = Convert.ToBase64String(b);
			return "=?Utf-8?B?"+s+"?=";
		}
	}
}
