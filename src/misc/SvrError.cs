/*
 * Error record passed to WWWReceiver.NetError; the network code fills only err_msg.
 */
using System.Xml.Serialization;

namespace misc
{
	public class SvrError
	{
		public string err_msg = string.Empty;
		public string google = string.Empty;
		public string apple = string.Empty;
	}
}
