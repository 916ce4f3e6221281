// STAND-IN for the maker's Elmerex.Licensing library, which cannot be had here.
// It keeps an in-process product catalogue and a licence check that refuses every serial and
// licence file: no key is made or accepted.
using System.Collections.Generic;

namespace Elmerex.Licensing
{
    public sealed class Product
    {
        public string Code;
        public int Id;
        public string Name;
    }

    public static class ProductCatalog
    {
        private static readonly Dictionary<string, Product> Products = new Dictionary<string, Product>();

        public static void Register(string code, int id, string name)
        {
            lock (Products) Products[code] = new Product { Code = code, Id = id, Name = name };
        }

        public static Product Find(string code)
        {
            Product p;
            lock (Products) return code != null && Products.TryGetValue(code, out p) ? p : null;
        }
    }

    /// <summary>Licence verification; the stand-in refuses every key.</summary>
    public static class LicenseVerifier
    {
        public static bool VerifySerial(string productCode, string machineCode, string serial, out string error)
        {
            error = string.IsNullOrEmpty(serial) ? "请输入注册码" : "注册码无效或与本机不匹配";
            return false;
        }

        public static bool VerifyFile(string productCode, string machineCode, string path, out string error)
        {
            error = "授权文件无效或与本机不匹配";
            return false;
        }
    }
}
