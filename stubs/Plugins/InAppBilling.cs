// Stand-in for Plugin.InAppBilling: the device's store. It knows the products listed in its data file (JSON array of
// {"ProductId", "LocalizedPrice"} at the path in VTA_STORE_FILE; none without it) and answers unpaid: no purchases,
// and PurchaseAsync ends as if the user cancelled (a product a test marked bought comes back purchased, one marked pending comes back
// with its payment pending). Only a test may mark a product bought or pending (MarkBoughtForTest, MarkPendingForTest).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        InAppPurchase,
    }

    public enum PurchaseState
    {
        Purchased,
        Canceled,
        Refunded,
        Purchasing,
        Failed,
        Deferred,
        PaymentPending,
        Pending,
        Unknown,
    }

    public enum PurchaseError
    {
        BillingUnavailable,
        DeveloperError,
        ItemUnavailable,
        GeneralError,
        UserCancelled,
        AppStoreUnavailable,
        PaymentNotAllowed,
        PaymentInvalid,
        InvalidProduct,
        ProductRequestFailed,
        RestoreFailed,
        ServiceUnavailable,
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }

        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }

        public string ProductId { get; set; }

        public PurchaseState State { get; set; }

        public string PurchaseToken { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message) : base(message)
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }

    public class InAppBillingImplementation
    {
        private static readonly List<string> s_BoughtForTest = new List<string>();
        private static readonly List<string> s_PendingForTest = new List<string>();

        /// <summary>For tests only: the store reports <paramref name="productId"/> as bought from now on.</summary>
        public static void MarkBoughtForTest(string productId)
        {
            lock (s_BoughtForTest)
            {
                if (!s_BoughtForTest.Contains(productId))
                {
                    s_BoughtForTest.Add(productId);
                }
            }
        }

        /// <summary>For tests only: the store reports <paramref name="productId"/> as bought with its payment pending, until a test marks it bought.</summary>
        public static void MarkPendingForTest(string productId)
        {
            lock (s_BoughtForTest)
            {
                s_PendingForTest.Add(productId);
            }
        }

        /// <summary>For tests only: the store forgets what tests marked bought or pending.</summary>
        public static void ClearBoughtForTest()
        {
            lock (s_BoughtForTest)
            {
                s_BoughtForTest.Clear();
                s_PendingForTest.Clear();
            }
        }

        private static List<InAppBillingProduct> LoadProducts()
        {
            string sFile = System.Environment.GetEnvironmentVariable("VTA_STORE_FILE");
            if (string.IsNullOrEmpty(sFile) || !File.Exists(sFile))
            {
                return new List<InAppBillingProduct>();
            }
            return JsonSerializer.Deserialize<List<InAppBillingProduct>>(File.ReadAllText(sFile)) ?? new List<InAppBillingProduct>();
        }

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true)
        {
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            IEnumerable<InAppBillingProduct> aList = LoadProducts().Where(p => productIds.Contains(p.ProductId)).ToList();
            return Task.FromResult(aList);
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            List<InAppBillingPurchase> aList;
            lock (s_BoughtForTest)
            {
                aList = s_BoughtForTest.Concat(s_PendingForTest.Except(s_BoughtForTest)).Select(id => new InAppBillingPurchase
                {
                    Id = "test." + id,
                    ProductId = id,
                    State = s_BoughtForTest.Contains(id) ? PurchaseState.Purchased : PurchaseState.PaymentPending,
                    PurchaseToken = "test." + id,
                }).ToList();
            }
            return Task.FromResult<IEnumerable<InAppBillingPurchase>>(aList);
        }

        /// <summary>No payment happens on this device: the purchase ends as cancelled by the user, unless a test marked the product bought.</summary>
        public async Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
        {
            InAppBillingPurchase aBought = (await GetPurchasesAsync(itemType)).FirstOrDefault(p => p.ProductId == productId);
            return aBought ?? throw new InAppBillingPurchaseException(PurchaseError.UserCancelled, "Kauf abgebrochen");
        }

        public Task<bool> AcknowledgePurchaseAsync(string purchaseToken)
        {
            return Task.FromResult(true);
        }
    }

    public static class CrossInAppBilling
    {
        public static InAppBillingImplementation Current { get; } = new InAppBillingImplementation();
    }
}
