/*
 * Static registry of the OS-specific services and the currently running service instance.
 * `Register` sets all six services at once and rejects nulls. `RegisterRunningService` is set by
 * `Start` and cleared by `Stop`. The static constructor hooks unhandled exceptions so they get
 * logged.
 */
using System;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
	public static class ServiceLocator
	{
		public static IRegistry Registry { get; private set; }
		public static IServices Services { get; private set; }
		public static IUsers Users { get; private set; }
		public static IPrinters Printers { get; private set; }
		public static IRenderer Renderer { get; private set; }
		public static IUserScopeStorage UserScopeStorage { get; private set; }
		public static ISecurePrintService SecurePrintService { get; private set; }

		static ServiceLocator()
		{
			// Removing before adding keeps a single subscription.
			AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
		}

		/// <summary>
		/// Arguments are checked in order. If one is null, the properties assigned before it stay
		/// set when the exception is thrown.
		/// </summary>
		public static void Register(IRegistry registry, IServices services, IUsers users, IPrinters printers, IRenderer renderer, IUserScopeStorage userScopeStorage)
		{
			Registry = registry ?? throw new ArgumentNullException(nameof(registry));
			Services = services ?? throw new ArgumentNullException(nameof(services));
			Users = users ?? throw new ArgumentNullException(nameof(users));
			Printers = printers ?? throw new ArgumentNullException(nameof(printers));
			Renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
			UserScopeStorage = userScopeStorage ?? throw new ArgumentNullException(nameof(userScopeStorage));
		}

		public static void RegisterRunningService(ISecurePrintService securePrintService)
		{
			SecurePrintService = securePrintService;
		}

		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Exception objects that are not of type `Exception` are not logged.
			if (e.ExceptionObject is Exception ex)
			{
				Logger.LogError(ex, "An unhandled exception has occurred in the service: {0}", ex.Message);
			}
		}
	}
}
