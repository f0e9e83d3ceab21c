/*
 * Assembly-level attribute holding one product code string, read back through ProductCode. The
 * product code locates the embedded RSA key resource and is used to match license strings; the
 * parameterless constructor stores an empty string.
 */
using System;

namespace Briderix.Common
{
    [AttributeUsage(AttributeTargets.Assembly)]
    internal class ProductCodeAttribute : Attribute
    {
        private string _productCode;

        public ProductCodeAttribute()
            : this(string.Empty)
        {
        }

        public ProductCodeAttribute(string productCode)
        {
            _productCode = productCode;
        }

        public string ProductCode
        {
            get { return _productCode; }
        }
    }
}
