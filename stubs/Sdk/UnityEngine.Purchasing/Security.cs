// Stand-in for Unity IAP receipt validation (UnityEngine.Purchasing.Security): the validator has no
// key and refuses every receipt; the generated store key classes GooglePlayTangle / AppleTangle
// hold no key (Data() is empty).
using System;

namespace UnityEngine.Purchasing.Security
{
	public class IAPSecurityException : Exception
	{
		public IAPSecurityException(string message) : base(message)
		{
		}
	}

	// Only the type and the fields the game reads; the refusing validator never makes one.
	public class GooglePlayReceipt
	{
		public string productID { get; private set; }
		public string purchaseToken { get; private set; }
		public string transactionID { get; private set; }
	}

	public class CrossPlatformValidator
	{
		public CrossPlatformValidator(byte[] googlePublicKey, byte[] appleRootCert, string appBundleId)
		{
		}

		// No key: no receipt is valid.
		public object[] Validate(string receipt)
		{
			throw new IAPSecurityException("no key: receipt refused");
		}
	}

	public static class GooglePlayTangle
	{
		public static byte[] Data()
		{
			return new byte[0];
		}
	}

	public static class AppleTangle
	{
		public static byte[] Data()
		{
			return new byte[0];
		}
	}
}
