/*
 * Declares three COM-visible enumerations with fixed GUIDs, so COM clients bind to the same type
 * identity. Members take implicit values from zero in declared order.
 */
using System;
using System.Runtime.InteropServices;

namespace AutoMate.Triggers.Runtime
{
    [ComVisible(true)]
    [Guid("9A80BA8E-AAD5-414D-B30C-22068EB28E87")]
    public enum EvaluationResult
    {
        Undefined,
        Success,
        Failure,
        Unsupported
    }

    [ComVisible(true)]
    [Guid("46B7BBDC-658F-40F2-B74B-AA5C76AC8DF0")]
    public enum LogLevel : int
    {
        /// <summary>
        /// Values run from 0 for Error to 4 for Debug, so reordering members changes what COM
        /// callers receive.
        /// </summary>
        Error,
        Warning,
        Info,
        Verbose,
        Debug
    }

    [ComVisible(true)]
    [Guid("84975FCF-C5EE-40E4-AE71-D396E677D407")]
    public enum HostProcess
    {
        Service,
        EventMonitor
    }
}
