/*
 * Assembly-level attribute holding one purchase URL string, exposed read-only through
 * ProductPurchaseUrl; the parameterless constructor stores an empty string rather than null.
 */
using System;

namespace Briderix.Common
{
    [AttributeUsage(AttributeTargets.Assembly)]
    internal class ProductPurchaseUrlAttribute : Attribute
    {
        private string _productPurchaseUrl;

        public ProductPurchaseUrlAttribute()
            : this(string.Empty)
        {
        }

        public ProductPurchaseUrlAttribute(string productPurchaseUrl)
        {
            _productPurchaseUrl = productPurchaseUrl;
        }

        public string ProductPurchaseUrl
        {
            get { return _productPurchaseUrl; }
        }
    }
}
