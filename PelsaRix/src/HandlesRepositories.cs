/*
 * Two HandlesRepository subclasses: one keyed by the current user session token, one by the
 * current organization id. Each can store a demo handle under a fixed key inside DoAtomic,
 * replacing any handle already there, and can remove it again. The organization repository
 * destroys all of its handles whenever the user session emits.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
namespace PelsaRix
{
	public class UserHandlesRepository : HandlesRepository
	{
		/// <summary>
		/// Null when there is no user session.
		/// </summary>
		public override string CurrentId => AppStateHolder.LatestUserSession?.Token;

		public override string RepositoryType => "User";

		public UserHandlesRepository(AppStateHolder appStateHolder, UserHandlesFactory factory)
			: base(appStateHolder, factory)
		{
		}

		public void SetDemoHandle(DemoUserHandles handle)
		{
			DoAtomic(() =>
			{
				string key = "xyz-token-123";
				// Both branches store the handle; only the log message differs.
				if (!HandleMap.ContainsKey(key))
				{
					Console.WriteLine("Setting Demo User Handles for user: " + key);
					HandleMap[key] = handle;
				}
				else
				{
					Console.WriteLine("Overwriting Demo User Handles for user: " + key);
					HandleMap[key] = handle;
				}
			});
		}

		public void ClearDemoHandle()
		{
			Console.WriteLine("Clearing Demo User Handles");
			DoAtomic(() =>
			{
				HandleMap.Remove("xyz-token-123");
			});
		}
	}

	public class OrganizationHandlesRepository : HandlesRepository
	{
		private CompositeDisposable _disposables;

		public override string CurrentId => AppStateHolder.LatestOrganizationId;

		public override string RepositoryType => "Organization";

		public OrganizationHandlesRepository(AppStateHolder appStateHolder, OrganizationHandlesFactory factory)
			: base(appStateHolder, factory)
		{
			_disposables = new CompositeDisposable();
			// Every emission of UserSession, the logged session included, calls DestroyAll, so
			// organization handles never outlive a session change.
			_disposables.Add(appStateHolder.UserSession.Do(delegate(ApplicationState.UserSession session)
			{
				Console.WriteLine($"HandlesRepository. Got a new user session {session}");
			}).Subscribe(SessionChanged));
		}

		private void SessionChanged(object a)
		{
			DestroyAll();
		}

		public void SetDemoHandle(DemoOrganizationHandles handle)
		{
			DoAtomic(() =>
			{
				string key = "00000000-0000-0000-0000-000000000000";
				if (!HandleMap.ContainsKey(key))
				{
					Console.WriteLine("Setting Demo Org Handles for org: " + key);
					HandleMap[key] = handle;
				}
				else
				{
					Console.WriteLine("Overwriting Demo Org Handles for org: " + key);
					HandleMap[key] = handle;
				}
			});
		}

		public void ClearDemoHandle()
		{
			Console.WriteLine("Clearing Demo Org Handles");
			DoAtomic(() =>
			{
				HandleMap.Remove("00000000-0000-0000-0000-000000000000");
			});
		}
	}
}
