/*
 * Declares five delegate types, each taking an object sender and its own args type, for list
 * initialization, poll preparation, enabling, disabling and instance polling.
 */
namespace AutoMate.Triggers.Runtime
{
    public delegate void InstanceListInitializedHandler(object sender, InstanceListInitializedEventArgs args);
    public delegate void PreparePollHandler(object sender, PreparePollEventArgs args);

    public delegate void InstanceListEnabledHandler(object sender, InstanceListEnabledEventArgs args);
    public delegate void InstanceListDisabledHandler(object sender, InstanceListDisabledEventArgs args);
    public delegate void InstancePollingHandler(object sender, InstancePollingEventArgs args);
}
