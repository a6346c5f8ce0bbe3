/*
 * Declares the duplex WCF contract between the tray app and the service: IPrisaRixWcfSession for
 * requests to the service, and IPrisaRixWcfSessionCallbacks for what the service sends back on the
 * same session. Only Initialize, PingService and PingTrayApp are request-reply. Every other
 * operation is one-way, so its caller gets no result or fault back, and the effects arrive later
 * through SetAppStateData.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace PrisaRix.Core.WCF {
    /// <summary>
    /// Tray app => service. One session per tray app connection; the service calls back on
    /// IPrisaRixWcfSessionCallbacks. Requests without an answer are one-way, so the tray never waits on the service's work.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IPrisaRixWcfSessionCallbacks), SessionMode = SessionMode.Required)]
    public interface IPrisaRixWcfSession {
        /// <summary>
        /// Request-reply, so the caller blocks until the bool comes back; PrisaRixWcfClient sends
        /// its process ID and Constants.WcfAuthKey.
        /// </summary>
        [OperationContract]
        bool Initialize(int uiProcessId, string key);

        [OperationContract(IsOneWay = true)]
        void SetAppSettingString(string settingName, string settingValue);

        [OperationContract(IsOneWay = true)]
        void SetAppSettingInt(string settingName, int settingValue);

        [OperationContract(IsOneWay = true)]
        void RebootMachine();

        [OperationContract(IsOneWay = true)]
        void PollForUpdates();

        [OperationContract(IsOneWay = true)]
        void SetCriticalityFilter(CriticalityFilter criticalityLevel);

        [OperationContract(IsOneWay = true)]
        void Install(List<Update> updatesToInstall);

        [OperationContract(IsOneWay = true)]
        void InstallBios(List<Update> updatesToInstall);

        [OperationContract(IsOneWay = true)]
        void Download(List<Update> updatesToDownload);

        /// <summary>
        /// Request-reply, so the caller waits for the service's answer string.
        /// </summary>
        [OperationContract]
        string PingService(string pingStr);

        [OperationContract(IsOneWay = true)]
        void CancelDownloads();

        [OperationContract(IsOneWay = true)]
        void RequestState();

        [OperationContract(IsOneWay = true)]
        void PauseAllOperations();

        [OperationContract(IsOneWay = true)]
        void ResumeAllOperations();
    }

    /// <summary>
    /// Service => tray app.
    /// </summary>
    public interface IPrisaRixWcfSessionCallbacks {
        [OperationContract(IsOneWay = true)]
        void ServiceShuttingDown();

        [OperationContract(IsOneWay = true)]
        void AboutToUpgrade();

        /// <summary>
        /// Request-reply in the other direction: the service waits for the tray's bool.
        /// </summary>
        [OperationContract]
        bool PingTrayApp(string pingStr);

        /// <summary>
        /// Carries the whole state each time; the client replaces its copy with it and does not
        /// merge.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SetAppStateData(AppStateData stateData);
    }
}
