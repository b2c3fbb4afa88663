// Stands in for the maker's utility library: a file token turned into a safe file name.
namespace Alsaren.IUS.Common.Utilities
{
    public static class TokenConvertHelper
    {
        // The same set on every system: control characters and < > : " / \ | ? * become '_'.
        private const string InvalidChars = "<>:\"/\\|?*";

        public static string GetFileTokenValue(string fileToken)
        {
            if (string.IsNullOrEmpty(fileToken))
            {
                return string.Empty;
            }
            var chars = fileToken.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (chars[i] < ' ' || InvalidChars.IndexOf(chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }
    }
}
