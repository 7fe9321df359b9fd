// Stand-in for CoreWCF (not served here): base class of the bindings an endpoint is added with.
namespace CoreWCF.Channels
{
    public abstract class Binding
    {
    }
}
