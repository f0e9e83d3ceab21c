using System;

namespace Briderix.Common
   {
   /// <summary>
   /// Class to be used for assembly level license attribute...
   /// </summary>
   [AttributeUsage(AttributeTargets.Assembly)]
   internal class ProductCodeAttribute : Attribute
      {
      private string productCode;

      /// <summary>
      ///     constructor with empty string
      /// </summary>
      public ProductCodeAttribute()
         : this(string.Empty)
         {
         }

      // constructor with a string
      public ProductCodeAttribute(string productCode)
         {
         // An empty code from the parameterless constructor still builds a resource name in
         // ProductLicense.GetPublicKeyStream, ending in ".keys.".
         this.productCode = productCode;
         }

      /// <summary>
      ///     get the product code
      /// </summary>
      public string ProductCode => productCode;
      }
   }

namespace Briderix.Common
   {
   /// <summary>
   /// Class to be used for assembly level product purchase url...
   /// </summary>
   [AttributeUsage(AttributeTargets.Assembly)]
   internal class ProductPurchaseUrlAttribute : Attribute
      {
      private string productPurchaseUrl;

      /// <summary>
      ///     constructor with empty string
      /// </summary>
      public ProductPurchaseUrlAttribute()
         : this(string.Empty)
         {
         }

      // constructor with a string
      public ProductPurchaseUrlAttribute(string productPurchaseUrl)
         {
         // Stored exactly as given; nothing here checks the value or its format.
         this.productPurchaseUrl = productPurchaseUrl;
         }

      /// <summary>
      ///     get the product purchase url
      /// </summary>
      public string ProductPurchaseUrl => productPurchaseUrl;
      }
   }
