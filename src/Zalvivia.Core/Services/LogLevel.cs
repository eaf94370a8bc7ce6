/*
 * Severity of a Logger line; Write turns it into the padded tag at the start of each line.
 */
namespace Zalvivia.Core.Services;

internal enum LogLevel
{
    Info,
    Warn,
    Error
}
