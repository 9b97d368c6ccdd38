/*
 * Four kinds of log message, with Log as the default zero value.
 */
namespace FenroTor.Data.Modules
{
    public enum LogTypes
    {
        Log,
        Warning,
        Error,
        Debug
    }
}
