/*
 * Parameterless void callback type, used for LongOperation's AbortRequested event.
 */
namespace UVOutliner.Lib
{
    public delegate void NotifyDelegate();
}
