// Stands in for the P42.Utils and P42.Serialization.JSON namespaces: the app imports them and uses
// nothing from them.
namespace P42.Utils
{
    internal static class NamespacePlaceholder { }
}

namespace P42.Serialization.JSON
{
    internal static class NamespacePlaceholder { }
}
