/*
 * Turns an id into a ready API client: each concrete factory resolves its client interface from
 * the SimpleInjector container, calls Setup with that id, and hands it back as IApi.
 */
namespace PelsaRix
{
    using SimpleInjector;
    public abstract class ApiFactory : IApiFactory
    {
        protected Container Container
        {
            get;
            private set;
        }

        public abstract IApi Create(string id);

        public ApiFactory(Container container)
        {
            Container = container;
        }
    }

    public class UserApiFactory : ApiFactory
    {
        public UserApiFactory(Container container) : base(container) { }

        /// <summary>
        /// Setup runs before the client is returned, so callers of this path receive a user client
        /// that has already been given its id.
        /// </summary>
        public override IApi Create(string id)
        {
            IUserApi api = Container.GetInstance<IUserApi>();
            api.Setup(id);

            return api;
        }
    }

    public class OrganizationApiFactory : ApiFactory
    {
        public OrganizationApiFactory(Container container) : base(container) { }
        public override IApi Create(string id)
        {
            IOrganizationApi api = Container.GetInstance<IOrganizationApi>();
            api.Setup(id);
            return api;
        }
    }
}
