// Namespaces that the pages import and take nothing from; each holds one marker so that an
// import of it compiles in another assembly.
namespace Quamelor.CommonServices
{
	internal class NamespaceMarker { }
}

namespace Quamelor.Secure
{
	internal class NamespaceMarker { }
}

namespace Quamelor.Components.Persistence
{
	internal class NamespaceMarker { }
}

namespace Quamelor.MobileAdmin.ClassExtensions
{
	internal class NamespaceMarker { }
}
