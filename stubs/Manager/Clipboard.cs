// Stand-in for the host program's API: the clipboard, kept in memory.
using System.Collections.Generic;

namespace TalviMex.Manager
{
	public interface IClipboardManager
	{
		void SetData(object data, string format);
		object GetData(string format);
	}

	/// <summary>In-memory clipboard: setting data replaces what was there.</summary>
	public class ClipboardManager : IClipboardManager
	{
		private readonly Dictionary<string, object> data = new Dictionary<string, object>();

		public void SetData(object value, string format) {
			data.Clear();
			data[format] = value;
		}
		public object GetData(string format) {
			object value;
			return data.TryGetValue(format, out value) ? value : null;
		}
	}
}
