/*
 * Delegate types for TriggerInstance events, each taking an object sender and its own args type.
 * The first five back the protected subclass hooks, and the last four back the public fired,
 * error, update and logging notifications.
 */
namespace AutoMate.Triggers.Runtime
{
    public delegate void InstanceInitializedHandler(object sender, InstanceInitializedEventArgs args);
    public delegate void EvaluateConditionHandler(object sender, EvaluateConditionEventArgs args);

    public delegate void InstanceEnabledHandler(object sender, InstanceEnabledEventArgs args);
    public delegate void InstanceDisabledHandler(object sender, InstanceDisabledEventArgs args);

    public delegate void PollHandler(object sender, PollEventArgs args);

    public delegate void TriggerFiredHandler(object sender, TriggerFiredEventArgs args);
    public delegate void TriggerErrorHandler(object sender, TriggerErrorEventArgs args);
    public delegate void TriggerUpdateHandler(object sender, TriggerUpdateEventArgs args);
    public delegate void TriggerLoggingHandler(object sender, TriggerLoggingEventArgs args);
}
