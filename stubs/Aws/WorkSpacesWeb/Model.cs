// Replacement for AWSSDK.WorkSpacesWeb (not served here): the code imports this model namespace and uses no type from it; this type only keeps the namespace present.

namespace Amazon.WorkSpacesWeb.Model
{
    internal static class NamespaceAnchor
    {
    }
}
