using HAUtility.DataDefinition;

namespace HAUtility.LangLib
{
    public static class LangManager
    {
        /// <summary>
        /// The text of an ERROR_CODE.
        /// </summary>
        public static string TransLanguage(int code)
        {
            return ((ERROR_CODE)code).ToString();
        }
    }
}
