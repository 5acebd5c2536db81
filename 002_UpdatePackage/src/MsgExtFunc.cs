/*
 * Wraps a string in double quotation marks for log messages.
 */
namespace UpdatePackage
{
    public static class MsgExtFunc
    {
        const string brackets = @"""";
        public static string GetInBrackets(string str)
        {
            return brackets + str + brackets;
        }
    }
}
