/*
 * Serves each UI connection in its own WCF session and keeps every live session in the static
 * Clients list guarded by ClientsSync. The constructor registers a session and captures its
 * callback channel; Dispose clears the channel and unregisters the session. UI-to-service calls
 * forward their arguments to static hook delegates and do nothing when a hook is unset. Initialize
 * checks the client's key and decides which sessions survive. The static service-to-UI methods
 * notify registered clients and dispose any whose callback throws.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using log4net;

namespace PrisaRix.WindowsService
{
	/// <summary>
	/// PerSession gives each connected UI its own instance, and with it its own callback channel
	/// and Key.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	internal sealed class UiPrisaRixWcfSession : IPrisaRixWcfSession, IDisposable
	{
#region member-data

		/// <summary>
		/// Set in the constructor and nulled by Dispose; the broadcast methods skip sessions where
		/// it is null.
		/// </summary>
		private IPrisaRixWcfSessionCallbacks _callbackChanel;

		private static readonly ILog Log = PrisaRix.Core.Logging.GetWinServiceLogger();

		private static readonly object ClientsSync = new object();
		/// <summary>
		/// Registry shared by all sessions; additions and removals happen under ClientsSync.
		/// </summary>
		private static readonly List<UiPrisaRixWcfSession> Clients = new List<UiPrisaRixWcfSession>();
		/// <summary>
		/// Key passed to Initialize; other sessions read it to tell which kind of client is
		/// attached.
		/// </summary>
		private string Key;

#endregion

#region Singleton-ish 

		/// <summary>
		/// Runs within the operation that opens the session, so OperationContext.Current supplies
		/// the callback channel and the channel events hooked below.
		/// </summary>
		public UiPrisaRixWcfSession()
		{
			Log.DebugFormat("UI App {0} connected", GetHashCode());
			lock (ClientsSync)
			{
				Clients.Add(this);
			}

			_callbackChanel = OperationContext.Current.GetCallbackChannel<IPrisaRixWcfSessionCallbacks>();

			OperationContext.Current.InstanceContext.Faulted += InstanceContextOnFaulted;
			OperationContext.Current.Channel.Faulted += ChannelOnFaulted;
			OperationContext.Current.Channel.Closed += Channel_Closed;
		}

		/// <summary>
		/// Static handler that only logs the count; a closed channel does not remove its session
		/// from Clients.
		/// </summary>
		private static void Channel_Closed(object sender, EventArgs e)
		{
			int cnt;
			lock (ClientsSync)
			{
				cnt = Clients.Count;
			}

			Log.InfoFormat("Communication channel closed.  {0} clients now connected.", cnt);
		}

		/// <summary>
		/// Only logs; the faulted session stays in Clients until Dispose is called on it.
		/// </summary>
		private void InstanceContextOnFaulted(object sender, EventArgs eventArgs)
		{
			int cnt;
			lock (ClientsSync)
			{
				cnt = Clients.Count;
			}
			Log.ErrorFormat("Channel Instance Faulted; {0} clients connected.  (not disposing.)", cnt);
		}

		private void ChannelOnFaulted(object sender, EventArgs eventArgs)
		{
			int cnt;
			lock (ClientsSync)
			{
				cnt = Clients.Count;
			}
			Log.ErrorFormat("Channel faulted; {0} clients connected. (not disposing.)", cnt);
		}

#endregion

#region Delegates

		public delegate bool InitializeDelegate(int uiProcessId, string key);
		public delegate void SetStringAppSettingDelegate(string settingName, string settingValue);
		public delegate void SetIntAppSettingDelegate(string settingName, int settingValue);
		public delegate void ParameterlessDelegate();
		public delegate void PollReturnDelegate();
		public delegate void SetCriticalityFilterDelegate(CriticalityFilter criticalityLevel);
		public delegate void DownloadDelegate(List<Update> updatesToDownload);
		public delegate void InstallDelegate(List<Update> updatesToInstall);
		public delegate string PingServiceDelegate(string pingStr);

		/// <summary>
		/// Static hooks shared by every session; each UI method below checks its hook for null
		/// before invoking it.
		/// </summary>
		public static InitializeDelegate OnInitialize;
		public static SetStringAppSettingDelegate OnSetStringAppSetting;
		public static SetIntAppSettingDelegate OnSetIntAppSetting;
		public static ParameterlessDelegate OnRebootMachine;
		public static PollReturnDelegate OnPollForUpdates;
		public static SetCriticalityFilterDelegate OnSetCriticalityFilter;
		public static InstallDelegate OnInstall;
		public static InstallDelegate OnBiosInstall;
		public static DownloadDelegate OnDownload;
		public static PingServiceDelegate OnPingService;
		public static ParameterlessDelegate OnCancelDownloads;
		public static ParameterlessDelegate OnRequestState;
		public static ParameterlessDelegate OnPauseAllOperations;
		public static ParameterlessDelegate OnResumeAllOperations;

#endregion

#region UI => Service

		/// <summary>
		/// Only the two known keys are accepted. Any other key tells the caller the service is
		/// shutting down, disposes this session and returns false. When other sessions exist, a
		/// WcfAuthKey session gives way to an attached tray session, and otherwise evicts the rest.
		/// A tray session evicts the rest, first notifying the WcfAuthKey ones.
		/// </summary>
		public bool Initialize(int uiProcessId, string key)
		{
			Key = key;
			if (key == Constants.WcfAuthKey || key == "TRAY_APP_AUTH_KEY_PLACEHOLDER")
			{
				// The lock covers only this if statement; OnInitialize below is invoked outside
				// it.
				lock (ClientsSync)
				if (Clients.Count > 1)
				{
					if (key == Constants.WcfAuthKey)
					{
						try
						{
							var foundTray = false;
							foreach (var client in Clients)
							{
								if (client.Key == "TRAY_APP_AUTH_KEY_PLACEHOLDER")
								{
									foundTray = true;
									break;
								}
							}
							if (foundTray)
							{
								_callbackChanel.ServiceShuttingDown();
								Dispose();
								return false;
							}

							// Dispose removes Clients[0], so each pass drops the count by one,
							// e.g. from 3 to 1 in two passes; Dispose re-entering ClientsSync is
							// allowed because Monitor locks are reentrant.
							while (Clients.Count > 1)
								Clients[0].Dispose();
						}
						catch (Exception ex)
						{
							// A failed callback or dispose ends the eviction, but Initialize still
							// goes on to consult OnInitialize.
							Log.ErrorFormat("Failed to close attached UI with error: {0}", ex.Message);
						}
					}
					else
					{
						try
						{
							while (Clients.Count > 1)
							{
								// Only sessions holding WcfAuthKey are told the service is
								// shutting down; other evicted sessions are disposed without
								// notice.
								if (Clients[0].Key == Constants.WcfAuthKey)
								{
									if (Clients[0]._callbackChanel != null)
										Clients[0]._callbackChanel.ServiceShuttingDown();
								}

								Clients[0].Dispose();
							}
						}
						catch (Exception ex)
						{
							Log.ErrorFormat("Failed to close attached UI with error: {0}", ex.Message);
						}
					}
				}

				if (OnInitialize != null)
					return OnInitialize(uiProcessId, key);
			}
			else
			{
				_callbackChanel.ServiceShuttingDown();
				Dispose();
			}

			// Reached when OnInitialize is unset or the key was rejected.
			return false;
		}

		/// <summary>
		/// This and the following UI calls pass their arguments straight to the matching static
		/// hook.
		/// </summary>
		public void SetAppSettingString(string settingName, string settingValue)
		{
			if (OnSetStringAppSetting != null)
				OnSetStringAppSetting(settingName, settingValue);
		}

		public void SetAppSettingInt(string settingName, int settingValue)
		{
			if (OnSetIntAppSetting != null)
				OnSetIntAppSetting(settingName, settingValue);
		}

		public void RebootMachine()
		{
			if (OnRebootMachine != null)
				OnRebootMachine();
		}

		public void PollForUpdates()
		{
			if (OnPollForUpdates != null)
				OnPollForUpdates();
		}

		public void SetCriticalityFilter(CriticalityFilter criticalityLevel)
		{
			if (OnSetCriticalityFilter != null)
				OnSetCriticalityFilter(criticalityLevel);
		}

		public void Install(List<Update> updatesToInstall)
		{
			if (OnInstall != null)
				OnInstall(updatesToInstall);
		}

		public void InstallBios(List<Update> updatesToInstall)
		{
			if (OnBiosInstall != null)
				OnBiosInstall(updatesToInstall);
		}

		public void Download(List<Update> updatesToDownload)
		{
			if (OnDownload != null)
				OnDownload(updatesToDownload);
		}

		public string PingService(string pingStr)
		{
			if (OnPingService != null)
				return OnPingService(pingStr);
			// Fallback answer when no ping hook is set.
			return "Unknown";
		}

		public void CancelDownloads()
		{
			if (OnCancelDownloads != null)
				OnCancelDownloads();
		}

		public void RequestState()
		{
			if (OnRequestState != null)
				OnRequestState();
		}

		public void PauseAllOperations()
		{
			if (OnPauseAllOperations != null)
				OnPauseAllOperations();
		}

		public void ResumeAllOperations()
		{
			if (OnResumeAllOperations != null)
				OnResumeAllOperations();
		}

#endregion

#region Service => UI

		/// <summary>
		/// Iterates over a ToArray snapshot because Dispose in the catch removes the client from
		/// Clients, which would break enumeration of the live list.
		/// </summary>
		public static void ServiceShuttingDown()
		{
			lock (ClientsSync)
			{
				foreach (var client in Clients.ToArray())
				{
					if (client._callbackChanel == null)
						continue;
					try
					{
						client._callbackChanel.ServiceShuttingDown();
					}
					catch (Exception ex)
					{
						Log.ErrorFormat("Error in client callback (ServiceShuttingDown); disposing of client reference: {0}", ex.Message);
						client.Dispose();
					}
				}
			}
		}

		public static void AboutToUpgrade()
		{
			lock (ClientsSync)
			{
				foreach (var client in Clients.ToArray())
				{
					if (client._callbackChanel == null)
						continue;
					try
					{
						client._callbackChanel.AboutToUpgrade();
					}
					catch (Exception ex)
					{
						Log.ErrorFormat("Error in client callback (AboutToUpgrade); disposing of client reference: {0}", ex.Message);
						client.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Returns false if the tray app isn't running
		/// </summary>
		public static bool PingTrayApp()
		{
			Log.Debug("starting ping tray");
			lock (ClientsSync)
			{
				// Returns the answer of the first client whose callback does not throw; throwing
				// clients are disposed and the next one is tried, and false is returned when none
				// answers.
				foreach (var client in Clients.ToArray())
				{
					if (client._callbackChanel == null)
						continue;
					try
					{
						Log.Debug("calling ping tray");
						var ret = client._callbackChanel.PingTrayApp("PING");
						Log.DebugFormat("returning: {0}", ret);
						return ret;
					}
					catch (Exception ex)
					{
						Log.ErrorFormat("Error in client callback (PingTrayApp); disposing of client reference: {0}", ex.Message);
						client.Dispose();
					}
				}
			}
			Log.Debug("returning: false");
			return false;
		}

		public static void SetAppStateData(AppStateData stateData)
		{
			// Clients.Count is read before the lock, so the logged number may differ from the
			// clients actually notified.
			Log.InfoFormat("Setting AppStateData to '{0}' ({1} clients).", stateData, Clients.Count);
			lock (ClientsSync)
			{
				foreach (var client in Clients.ToArray())
				{
					if (client._callbackChanel == null)
						continue;
					try
					{
						client._callbackChanel.SetAppStateData(stateData);
					}
					catch (Exception ex)
					{
						Log.ErrorFormat("Error in client callback (SetAppStateData); disposing of client reference: {0}", ex.Message);
						client.Dispose();
					}
				}
			}
		}

#endregion

#region IDisposable Members

		/// <summary>
		/// Clears the callback before unregistering; a second call finds nothing to remove. The WCF
		/// channel itself is not closed here.
		/// </summary>
		public void Dispose()
		{
			_callbackChanel = null;
			lock (ClientsSync)
			{
				if (Clients.Contains(this))
					Clients.Remove(this);
			}
		}

#endregion

	}
}
