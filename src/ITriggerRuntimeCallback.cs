/*
 * Declares the dual COM callback interface that instances call back through. It covers task-name
 * lookup by id; error, fired, update and log notifications keyed by AML or by trigger and instance
 * ids; and host queries for service mode, SNMP trap port and default credentials.
 */
using System;
using System.Runtime.InteropServices;

namespace AutoMate.Triggers.Runtime 
{
    [ComVisible(true)]
    [Guid("02F43137-F6DF-43E5-A9B6-353B6C84B89A")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITriggerRuntimeCallback
    {
        string GetTaskNameByTaskID(string taskID);

        void TriggerErrorEvent(string aml, int errorCode, string message);
        void TriggerFiredEvent(string aml, ITriggerResults results);
        void TriggerInstanceFiredEvent(string triggerID, string InstanceID, ITriggerResults results);
        void TriggerUpdateEvent(string aml);
        void WriteToLogEvent(string aml, string message, LogLevel logLevel);

        bool IsRunningAsService();
        int GetSNMPTrapPort();
        string GetDefaultUserName();
        string GetDefaultPassword();
        string GetDefaultDomain();
    }
}
