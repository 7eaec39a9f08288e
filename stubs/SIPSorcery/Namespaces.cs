// Stand-in for the SIPSorcery package, which the package registry here does not serve: namespaces
// that callers import and use nothing from. A namespace with no types does not reach another
// assembly, so this file is compiled into each caller that imports them.
namespace SIPSorcery.SIP.App
{
}

namespace SIPSorcery.Sys
{
}
