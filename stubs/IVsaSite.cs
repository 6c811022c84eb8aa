// Stand-in for the host's VSA site interface (Microsoft.Vsa), which no package registry serves:
// only the two members that _Startup calls.
namespace Microsoft.Vsa {
    public interface IVsaSite {
        object GetEventSourceInstance(string itemName, string eventSourceName);
        object GetGlobalInstance(string name);
    }
}
