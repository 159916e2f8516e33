/*
 * Two callbacks: one takes an SvrError, the other an untyped received object.
 */
namespace misc
{
	public interface WWWReceiver
	{
		void NetError(SvrError err);

		void ReceiveXml(object recv);
	}
}
