using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace PrisaRix.Core.WCF {
    /// <summary>
    /// What the service tells the tray app: its state, the updates in play and the progress counters. Sent with
    /// DataContractSerializer and kept with XmlSerializer as the setting State.LastAppState. Each set raises
    /// PropertyChanged (the service pushes the state to the tray on every change but of Updates).
    /// </summary>
    [DataContract]
    public class AppStateData : INotifyPropertyChanged {
        #region member-data

        private AppState _appState;
        private DateTime _lastPollingTime;
        private List<Update> _updates = new List<Update>();
        private int _downloadsCompleted;
        private int _installationsCompleted;

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        [DataMember]
        public AppState AppState {
            get { return _appState; }
            set { _appState = value; OnPropertyChanged("AppState"); }
        }

        [DataMember]
        public DateTime LastPollingTime {
            get { return _lastPollingTime; }
            set { _lastPollingTime = value; OnPropertyChanged("LastPollingTime"); }
        }

        [DataMember]
        public List<Update> Updates {
            get { return _updates; }
            set { _updates = value; OnPropertyChanged("Updates"); }
        }

        [DataMember]
        public int DownloadsCompleted {
            get { return _downloadsCompleted; }
            set { _downloadsCompleted = value; OnPropertyChanged("DownloadsCompleted"); }
        }

        [DataMember]
        public int InstallationsCompleted {
            get { return _installationsCompleted; }
            set { _installationsCompleted = value; OnPropertyChanged("InstallationsCompleted"); }
        }

        #endregion

        /// <summary>
        /// Forgets the last scan's updates and counters (a new scan starts); the state itself is set by the caller.
        /// </summary>
        public void Reset() {
            Updates = new List<Update>();
            DownloadsCompleted = 0;
            InstallationsCompleted = 0;
        }

        public override string ToString() {
            return string.Format("{0}; {1} updates; {2} downloaded; {3} installed; last poll {4:yyyy-MM-dd HH:mm}",
                AppState, Updates == null ? 0 : Updates.Count, DownloadsCompleted, InstallationsCompleted, LastPollingTime);
        }

        private void OnPropertyChanged(string propertyName) {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
