/*
 * Forwards translation lookups for after-sales text to the shared TranslateHelper, unchanged.
 */
using Alsaren.IUS.Common.Utilities;

namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
   public class AfterSalesTranslateHelper
   {
       public static string Translate(string key)
       {
           return TranslateHelper.Translate(key);
       }
   }
}
