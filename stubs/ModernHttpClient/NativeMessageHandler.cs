// Stand-in for ModernHttpClient (NativeMessageHandler, the HTTP handler over the phone's native
// network stack): here the framework's own HttpClientHandler does the work.
using System.Net.Http;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
    }
}
