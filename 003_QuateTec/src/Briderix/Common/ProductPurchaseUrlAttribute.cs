/*
 * Assembly-level attribute holding a product purchase URL string, fixed at construction and read
 * through ProductPurchaseUrl; the parameterless form stores an empty string.
 */
namespace Briderix.Common
{
	using System;

	[AttributeUsage(AttributeTargets.Assembly)]
	internal class ProductPurchaseUrlAttribute : Attribute
	{
		private string productPurchaseUrl;

		public ProductPurchaseUrlAttribute() : this(string.Empty)
		{
		}

		public ProductPurchaseUrlAttribute(string productPurchaseUrl)
		{
			this.productPurchaseUrl = productPurchaseUrl;
		}

		public string ProductPurchaseUrl
		{
			get
			{
				return this.productPurchaseUrl;
			}
		}
	}
}
