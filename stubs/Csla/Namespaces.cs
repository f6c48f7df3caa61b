// Stand-in for CSLA .NET (written from the callers, not from CSLA's source): namespaces that the
// program only imports. Each needs one type to exist for a `using`; nothing in them is used.
namespace Csla.Rules { internal static class ImportedOnly { } }
namespace Csla.Rules.CommonRules { internal static class ImportedOnly { } }
namespace Csla.Serialization { internal static class ImportedOnly { } }
namespace Csla.Serialization.Mobile { internal static class ImportedOnly { } }
namespace Csla.DataPortalClient { internal static class ImportedOnly { } }
namespace Csla.Wpf.CommandSupport { internal static class ImportedOnly { } }
