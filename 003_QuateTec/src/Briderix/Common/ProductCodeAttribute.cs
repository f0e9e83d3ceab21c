/*
 * Assembly-level attribute holding one product code string, read through ProductCode; the
 * parameterless constructor stores an empty string instead of null.
 */
namespace Briderix.Common
{
	using System;

	[AttributeUsage(AttributeTargets.Assembly)]
	internal class ProductCodeAttribute : Attribute
	{
		private string productCode;

		public ProductCodeAttribute() : this(string.Empty)
		{
		}

		public ProductCodeAttribute(string productCode)
		{
			this.productCode = productCode;
		}

		public string ProductCode
		{
			get
			{
				return this.productCode;
			}
		}
	}
}
