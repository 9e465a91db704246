// Stand-in for DevExpress namespaces that src/ only names in using directives (no type of them is used).
namespace DevExpress.Xpf.Utils { internal static class NamespaceMarker { } }
namespace DevExpress.Xpf.Utils.Themes { internal static class NamespaceMarker { } }
namespace DevExpress.Xpf.Layout.Core.Customization { internal static class NamespaceMarker { } }
namespace DevExpress.Xpf.Grid.LookUp { internal static class NamespaceMarker { } }
namespace DevExpress.Xpf.Core.Serialization { internal static class NamespaceMarker { } }
namespace DevExpress.Xpf.Collections { internal static class NamespaceMarker { } }
namespace DevExpress.Xpf.Data { internal static class NamespaceMarker { } }
namespace DevExpress.Utils.Extensions { internal static class NamespaceMarker { } }
namespace DevExpress.Internal { internal static class NamespaceMarker { } }
namespace DevExpress.Xpf.PivotGrid { public class DataAreaElement : System.Windows.FrameworkElement { } }
