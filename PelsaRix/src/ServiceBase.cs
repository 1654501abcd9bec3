/*
 * Base for services that holds the app state, both handles repositories and a logger. Model and
 * sync repositories are looked up from the current handle on every access, so they are null while
 * no current handle exists.
 */
namespace PelsaRix
{
	public class ServiceBase
	{
		protected ILogPrinter Logger { get; }

		protected OrganizationHandlesRepository OrganizationHandlesRepository { get; }

		protected UserHandlesRepository UserHandlesRepository { get; }

		protected AppStateHolder AppStateHolder { get; }

		/// <summary>
		/// The cast throws InvalidCastException if the current handle's ModelRepositories is of
		/// another type.
		/// </summary>
		protected OrgModelRepositories OrgModelRepositories => (OrgModelRepositories)OrganizationHandlesRepository.FindCurrent()?.ModelRepositories;

		protected UserModelRepositories UserModelRepositories => (UserModelRepositories)UserHandlesRepository.FindCurrent()?.ModelRepositories;

		protected OrgSyncRepository OrgSyncRepository => OrganizationHandlesRepository.FindCurrent()?.SyncRepository;

		protected OrgSyncRepository UserSyncRepository => UserHandlesRepository.FindCurrent()?.SyncRepository;

		public ServiceBase(AppStateHolder appStateHolder, OrganizationHandlesRepository orgHandlesRepository, UserHandlesRepository userHandlesRepository, ILogPrinter logger)
		{
			OrganizationHandlesRepository = orgHandlesRepository;
			AppStateHolder = appStateHolder;
			UserHandlesRepository = userHandlesRepository;
			Logger = logger;
		}
	}
}
