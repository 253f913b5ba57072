/*
 * Enums that control how request logging formats text; each enum's first member is its default
 * zero value.
 */
namespace Clients.General.Enums
{
    public enum HandlingType
    {
        Include,
        None
    }

    public enum LiningType
    {
        MultyLine,
        OneLine
    }

    public enum NullValueLoggingType
    {
        SkipValue,
        ShowValue
    }
    
    public enum LoggingType
    {
        Extended,
        Lite
    }
}
