/*
 * Message format used when a method call fails; {0} receives the status.
 */
namespace RalneRex.TestComplete15.Hook
{
    #pragma warning disable 0649
    abstract class WPFHelpersMessages
    {
        public static string sMethodCallFailed = "Unable to call the method. Status: {0}";
    };
}
