/*
 * Signature of the listeners that receive each LogItem a Logger hands on.
 */
namespace IMOview.Util {
    public delegate void LogHandler(LogItem logItem);
}
