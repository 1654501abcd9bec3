// Stand-in for XLabs.Serialization (IJsonSerializer) and XLabs.Serialization.JsonNET
// (JsonSerializer, the Newtonsoft-backed serializer). The app only registers it in its container
// and calls none of its members, so none are declared.
namespace XLabs.Serialization
{
    public interface IJsonSerializer
    {
    }
}

namespace XLabs.Serialization.JsonNET
{
    public class JsonSerializer : IJsonSerializer
    {
    }
}
