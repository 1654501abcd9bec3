// Stand-in for XLabs.Ioc (XLabs.Ioc.Resolver, XLabs.Ioc.IResolver) and
// XLabs.Ioc.SimpleInjector (XLabs.Ioc.SimpleInjectorContainer.SimpleInjectorResolver): the
// app-wide service locator, resolving through a SimpleInjector container.
using SimpleInjector;

namespace XLabs.Ioc
{
    public interface IResolver
    {
        T Resolve<T>() where T : class;
    }

    /// <summary>
    /// This stub only stores the resolver; XLabs' Resolver also resolves services through it with a
    /// static Resolve.
    /// </summary>
    public static class Resolver
    {
        private static IResolver resolver;

        public static bool IsSet
        {
            get { return resolver != null; }
        }

        public static void SetResolver(IResolver resolver)
        {
            Resolver.resolver = resolver;
        }
    }
}

namespace XLabs.Ioc.SimpleInjectorContainer
{
    public class SimpleInjectorResolver : IResolver
    {
        private readonly Container container;

        public SimpleInjectorResolver(Container container)
        {
            this.container = container;
        }

        public T Resolve<T>() where T : class
        {
            return container.GetInstance<T>();
        }
    }
}
