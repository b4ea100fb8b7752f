// Replacement for AWSSDK.WorkSpacesWeb (not served here): the code imports these model namespaces (one of them spelled Amazon.WorkspacesWeb.Model) and uses no type from them; these types only keep the namespaces present.

namespace Amazon.WorkSpacesWeb.Model
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Amazon.WorkspacesWeb.Model
{
    internal static class NamespaceAnchor
    {
    }
}
