/*
 * Wraps Unity IAP for consumable products. Init registers each product id for Google Play and the
 * Apple App Store, starts purchasing and builds a receipt validator. A purchase started by
 * OnPurchaseClicked comes back through ProcessPurchase, which validates the receipt, asks the game
 * server to redeem the Google receipt and leaves the product pending in _pendingProducts. The
 * server's answer (OnBuyShopGoogleItem) or a purchase-related server error (OnNetError) then
 * confirms it with the store. The lookup methods read _controller, so OnInitialized must have run
 * first.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;

using game;

namespace misc
{
	public class InAppPurchasing : MonoSingleton<InAppPurchasing>, IStoreListener
	{
		[Serializable]
		protected class unityReceipt
		{
			public string Store = null;
			public string TransactionID = null;
			public string Payload = null;
		}

		/// <summary>
		/// Stays null until initialization reports back. It is empty after success, or holds a
		/// localized message after a failure handled in OnInitializeFailed.
		/// </summary>
		public static string error_init
		{
			private set; get;
		}

		protected IStoreController _controller;
		protected CrossPlatformValidator _validator;
		/// <summary>
		/// Products handed to the server but not yet confirmed with the store, oldest first.
		/// </summary>
		protected List<Product> _pendingProducts = new List<Product>();

		/// //////////////////////////////////////////////////////////////////////////////////////////////////////
		protected override void Destroy()
		{
			// Undoes the AddDataListener registration made in Init; runs through the base
			// OnDestroy.
			NetHelper.instance.RemoveListener(MonoSingleton<InAppPurchasing>.instance);
			base.Destroy();
		}

		public static void Init(string[] inAppProductIds)
		{
			// Only the first call registers products; once the singleton exists, later calls do
			// nothing, even with other ids.
			if( true == hasInstance )
				return;

			var iap = MonoSingleton<InAppPurchasing>.instance;
			NetHelper.instance.AddDataListener(iap);

			var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
			builder.Configure<IGooglePlayConfiguration>().SetPublicKey(System.Convert.ToBase64String(GooglePlayTangle.Data()));

			var stores = new string[] { GooglePlay.Name, AppleAppStore.Name };
			for( int i = 0; i < inAppProductIds.Length; ++i )
			{
				var ids = new IDs();
				ids.Add(inAppProductIds[i], stores);

				builder.AddProduct(inAppProductIds[i], ProductType.Consumable, ids);
			}

			UnityPurchasing.Initialize(iap, builder);

			iap._validator = new CrossPlatformValidator(GooglePlayTangle.Data(), AppleTangle.Data(), Application.identifier);
		}

		public void OnInitialized(IStoreController controller, IExtensionProvider extenstions)
		{
			_controller = controller;
			error_init = string.Empty;
		}

		public void GetAvailableItems(Action<List<KeyValuePair<int, string>>> handler)
		{
			var _products = _controller.products.all;
			var size = _products != null ? _products.Length : 0;
			int id;
			var items = new List<KeyValuePair<int, string>>(size);
			for( int i = 0; i < size; ++i )
			{
				if( false == _products[i].availableToPurchase )
					continue;

				// An id that is not an integer string yields key 0, since TryParse sets the output
				// to 0 on failure; for example "1001" gives 1001 but "gems" gives 0.
				int.TryParse(_products[i].definition.id, out id);
				items.Add(new KeyValuePair<int, string>(id, _products[i].metadata.localizedPriceString));
			}

			handler(items);
		}

		public bool HasIAPProduct(int id)
		{
			var _products = _controller.products.all;
			var size = _products != null ? _products.Length : 0;
			// Ids are matched as decimal strings, so 1001 matches a product defined as "1001".
			// Products not available to purchase never match.
			var sid = id.ToString();
			for( int i = 0; i < size; ++i )
			{
				if( false == _products[i].availableToPurchase )
					continue;
				if( 0 == sid.CompareTo(_products[i].definition.id) )
					return true;
			}

			return false;
		}

		public bool GetIAPProductPrice(out string price, string id)
		{
			price = string.Empty;

			var _products = _controller.products.all;
			var size = _products != null ? _products.Length : 0;
			for( int i = 0; i < size; ++i )
			{
				if( false == _products[i].availableToPurchase )
					continue;
				if( 0 == id.CompareTo(_products[i].definition.id) )
				{
					price = _products[i].metadata.localizedPriceString;
					return true;
				}
			}

			return false;
		}

		public void OnInitializeFailed(InitializationFailureReason error)
		{
			// Reasons not listed here leave error_init at its earlier value.
			switch( error )
			{
				case InitializationFailureReason.PurchasingUnavailable:
					error_init = StringHelper.GetSystemString("inapp_notenable");
					break;
				case InitializationFailureReason.NoProductsAvailable:
					error_init = StringHelper.GetSystemString("inapp_nolist");
					break;
				case InitializationFailureReason.AppNotKnown:
					error_init = StringHelper.GetSystemString("inapp_unknown");
					break;
			}

			Debug.Log(error_init);
		}

		protected void OnTransactionsRestored(bool success)
		{
		}

		protected void OnSuccessRefreshReceipt(string receipt)
		{
		}

		protected void OnFailedRefreshReceipt()
		{
		}

		protected void OnDefferedAskBuy(Product product)
		{
		}

		public void OnPurchaseClicked(string shop_id)
		{
			if( null == _controller )
				return;

			// The wait popup stays up until OnPurchaseFailed, OnBuyShopGoogleItem or the
			// non-pending end of ProcessPurchase hides it.
			ui.uiMain.instance.PopupNetWait(true);

			_controller.InitiatePurchase(shop_id);
		}

		/// //////////////////////////////////////////////////////////////////////////////////////////////////////
		public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
		{
			try
			{
				var result = _validator.Validate(e.purchasedProduct.receipt);
				var size = result != null ? result.Length : 0;
				// With no validated receipt, the purchase is completed at once and nothing is
				// redeemed.
				if( 1 > size )
					return PurchaseProcessingResult.Complete;

				string transactionId = string.Empty;
				for( int i = 0; i < size; ++i )
				{
					// Only the first Google Play receipt is used; receipts from other stores are
					// skipped.
					var google = result[i] as GooglePlayReceipt;
					if( null == google )
						continue;

					transactionId = google.transactionID;
					if( true == string.IsNullOrEmpty(transactionId) )
						transactionId = DataHelper.playerCode + "." + System.DateTime.Now;
					_pendingProducts.Add(e.purchasedProduct);

					ui.uiMain.instance.PopupNetWait(true);
					NetHelper.instance.RequestBuyShopGoogleItem(e.purchasedProduct.definition.id, google.productID, google.purchaseToken, transactionId,
																e.purchasedProduct.metadata.localizedPrice, e.purchasedProduct.metadata.isoCurrencyCode);
					// Pending keeps the store transaction open until ConfirmPendingPurchase is
					// called for this product.
					return PurchaseProcessingResult.Pending;
				}
			}
			catch( IAPSecurityException ex )
			{ Debug.Log("IAPSecurityException" + ex); }

			// Reached after a validation exception or when no receipt came from Google Play; the
			// purchase is closed without reaching the server.
			ui.uiMain.instance.PopupNetWait(false);
			return PurchaseProcessingResult.Complete;
		}

		public void OnPurchaseFailed(Product i, PurchaseFailureReason p)
		{
			ui.uiMain.instance.PopupNetWait(false);
			ui.uiMain.instance.pop_okcancel.Show("Canceled", StringHelper.GetContentString("purchasefail") + "\n" + p.ToString(), 2, Goods.None, 0, Goods.None, 0, Goods.None, 0);
		}

		protected bool CheckReceipt(string transactionId, string product_receipt)
		{
			if( true == string.IsNullOrEmpty(product_receipt) )
				return false;

			var result = _validator.Validate(product_receipt);
			if( null == result || 1 > result.Length )
				return false;

			for( int i = 0; i < result.Length; ++i )
			{
				var google = result[i] as GooglePlayReceipt;
				if( null == google )
					continue;

				// A Google receipt with no transaction id also counts as a match, since
				// ProcessPurchase sent a substitute id for such a receipt.
				if( true == string.IsNullOrEmpty(google.transactionID) || 0 == transactionId.CompareTo(google.transactionID) )
				{
					return true;
				}
			}

			return false;
		}

		protected void OnNetError(SvrError err)
		{
			// Only errors whose message contains "purchase" are handled. They confirm and drop the
			// oldest pending product.
			if( 0 > err.err_msg.IndexOf("purchase") )
				return;

			if( 0 < _pendingProducts.Count )
			{
				_controller.ConfirmPendingPurchase(_pendingProducts[0]);
				_pendingProducts.RemoveAt(0);
			}
		}

		protected void OnBuyShopGoogleItem(BuyShopGoogleItem pck)
		{
			ui.uiMain.instance.PopupNetWait(false);

			if( null == pck )
				return;

			// Confirms the first pending product with the server's shop id whose receipt validates
			// against the returned key, then removes it from the list.
			int size = _pendingProducts.Count;
			for( int i = 0; i < size; ++i )
			{
				if( 0 != _pendingProducts[i].definition.id.CompareTo(pck.shopid) )
					continue;

				if( true == CheckReceipt(pck.key, _pendingProducts[i].receipt) )
				{
					_controller.ConfirmPendingPurchase(_pendingProducts[i]);
					_pendingProducts.RemoveAt(i);
					return;
				}
			}


			// Fallback when no pending entry matched: the store's current product with that id is
			// confirmed if its receipt checks out, and the list is left unchanged.
			var product = _controller.products.WithID(pck.shopid);
			if( null != product && true == CheckReceipt(pck.key, product.receipt) )
			{
				_controller.ConfirmPendingPurchase(product);
				return;
			}
		}
	}
}
