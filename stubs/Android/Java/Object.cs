// Stands in for Java.Lang.Object of the Xamarin.Android bindings: the base class of every bound
// Java type (BackgroundManagerEventSource.CallbackHandler derives from it).
namespace Java.Lang
{
    public class Object
    {
    }
}
