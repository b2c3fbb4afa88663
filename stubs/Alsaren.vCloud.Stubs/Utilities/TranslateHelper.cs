// Stands in for the maker's utility library: texts by key; with no texts loaded, the key itself.
namespace Alsaren.IUS.Common.Utilities
{
    public static class TranslateHelper
    {
        public static string Translate(string key)
        {
            return key;
        }
    }
}
