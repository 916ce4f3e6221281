/*
 * Registers the product in the licensing catalog under Branding.SoftCode if it is missing, holding
 * a lock so concurrent callers cannot register it twice. It then reports whether an entry for the
 * code Z03 is present.
 */
using Elmerex.Licensing;

namespace CertGuard.Core.Services
{
    /// <summary>把本产品登记进授权内核的产品目录（升级检查按目录取 softid）。</summary>
    public static class ProductCatalogBridge
    {
        private static readonly object Gate = new object();

        public static bool EnsureRegistered()
        {
            lock (Gate)
            {
                if (ProductCatalog.Find(Branding.SoftCode) == null)
                    ProductCatalog.Register(Branding.SoftCode, Branding.SoftId, Branding.SoftName);
                return ProductCatalog.Find("Z03") != null;
            }
        }
    }
}
