// Stand-in for Unity IAP (UnityEngine.Purchasing): billing plain stand-in. Initialisation succeeds
// with the configured products; a purchase answers unpaid (OnPurchaseFailed) unless a test's own
// call to StandardPurchasingModule.SetPaidForTest(productId) has set the next purchase of that
// product paid. No store is reached and no price is known.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	public enum ProductType
	{
		Consumable,
	}

	public enum InitializationFailureReason
	{
		PurchasingUnavailable,
		NoProductsAvailable,
		AppNotKnown,
	}

	public enum PurchaseFailureReason
	{
		PaymentDeclined,
	}

	public enum PurchaseProcessingResult
	{
		Complete,
		Pending,
	}

	public static class GooglePlay
	{
		public const string Name = "GooglePlay";
	}

	public static class AppleAppStore
	{
		public const string Name = "AppleAppStore";
	}

	public interface IGooglePlayConfiguration
	{
		void SetPublicKey(string key);
	}

	public interface IExtensionProvider
	{
	}

	public interface IStoreController
	{
		ProductCollection products { get; }
		void InitiatePurchase(string productId);
		void ConfirmPendingPurchase(Product product);
	}

	public interface IStoreListener
	{
		void OnInitialized(IStoreController controller, IExtensionProvider extensions);
		void OnInitializeFailed(InitializationFailureReason error);
		PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
		void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
	}

	public class StandardPurchasingModule
	{
		static readonly StandardPurchasingModule _instance = new StandardPurchasingModule();
		static readonly HashSet<string> _paid_for_test = new HashSet<string>();

		public static StandardPurchasingModule Instance()
		{
			return _instance;
		}

		// Only for tests (never called by the game, the example or the server): the next purchase
		// of productId answers paid, once.
		public static void SetPaidForTest(string productId)
		{
			_paid_for_test.Add(productId);
		}

		internal static bool TakePaid(string productId)
		{
			return _paid_for_test.Remove(productId);
		}
	}

	// The stand-in has one catalogue for every store, so the per-store ids are not kept.
	public class IDs
	{
		public void Add(string id, params string[] stores)
		{
		}
	}

	public class ConfigurationBuilder
	{
		class GooglePlayConfiguration : IGooglePlayConfiguration
		{
			// No key is kept: the stand-in checks nothing with it.
			public void SetPublicKey(string key)
			{
			}
		}

		readonly GooglePlayConfiguration _google_play = new GooglePlayConfiguration();
		internal readonly List<ProductDefinition> definitions = new List<ProductDefinition>();

		ConfigurationBuilder()
		{
		}

		public static ConfigurationBuilder Instance(StandardPurchasingModule module)
		{
			return new ConfigurationBuilder();
		}

		public T Configure<T>()
		{
			return (T)(object)_google_play;
		}

		public ConfigurationBuilder AddProduct(string id, ProductType type, IDs storeIDs)
		{
			definitions.Add(new ProductDefinition(id));
			return this;
		}
	}

	public class ProductDefinition
	{
		public string id { get; private set; }

		internal ProductDefinition(string id)
		{
			this.id = id;
		}
	}

	// The stand-in knows no store prices: price 0, empty strings.
	public class ProductMetadata
	{
		public string localizedPriceString { get { return string.Empty; } }
		public decimal localizedPrice { get { return 0m; } }
		public string isoCurrencyCode { get { return string.Empty; } }
	}

	public class Product
	{
		public ProductDefinition definition { get; private set; }
		public ProductMetadata metadata { get; private set; }
		public bool availableToPurchase { get { return true; } }
		// Set only by a purchase a test has set paid; it carries no signature.
		public string receipt { get; internal set; }

		internal Product(ProductDefinition definition)
		{
			this.definition = definition;
			metadata = new ProductMetadata();
		}
	}

	public class ProductCollection
	{
		public Product[] all { get; private set; }

		internal ProductCollection(Product[] all)
		{
			this.all = all;
		}

		public Product WithID(string id)
		{
			for (int i = 0; i < all.Length; ++i)
			{
				if (all[i].definition.id == id)
					return all[i];
			}
			return null;
		}
	}

	public class PurchaseEventArgs
	{
		public Product purchasedProduct { get; private set; }

		internal PurchaseEventArgs(Product product)
		{
			purchasedProduct = product;
		}
	}

	public static class UnityPurchasing
	{
		class StoreController : IStoreController, IExtensionProvider
		{
			readonly IStoreListener _listener;
			int _transactions;

			public ProductCollection products { get; private set; }

			public StoreController(IStoreListener listener, ProductCollection products)
			{
				_listener = listener;
				this.products = products;
			}

			public void InitiatePurchase(string productId)
			{
				var product = products.WithID(productId);
				if (product == null || false == StandardPurchasingModule.TakePaid(productId))
				{
					_listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
					return;
				}

				++_transactions;
				product.receipt = "{\"Store\":\"" + GooglePlay.Name + "\",\"TransactionID\":\"test." + _transactions + "\",\"Payload\":\"\"}";
				_listener.ProcessPurchase(new PurchaseEventArgs(product));
			}

			public void ConfirmPendingPurchase(Product product)
			{
			}
		}

		public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
		{
			var all = new Product[builder.definitions.Count];
			for (int i = 0; i < all.Length; ++i)
				all[i] = new Product(builder.definitions[i]);

			var controller = new StoreController(listener, new ProductCollection(all));
			listener.OnInitialized(controller, controller);
		}
	}
}
