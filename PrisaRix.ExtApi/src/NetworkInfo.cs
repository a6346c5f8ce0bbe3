/*
 * Holds six string values, each read and written through its own public property that passes the
 * value straight to a private backing field, with no checking, parsing or conversion.
 */
namespace PrisaRix.ExtApi
{
    public class NetworkInfo
    {
        /// <summary>
        /// Every field starts null, so each getter returns null until its setter has run; setters
        /// store any string, null or empty included, unchanged.
        /// </summary>
        private string _costType;

        private string _accessPointName;

        private string _homeProvider;

        private string _dataClass;

        private string _version;

        private string _caption;

        public string WWANCostType
        {
            get { return this._costType; }
            set { this._costType = value; }
        }

        public string WWANAccessPointName
        {
            get { return this._accessPointName; }
            set { this._accessPointName = value; }
        }

        public string WWANHomeProviderId
        {
            get { return this._homeProvider; }
            set { this._homeProvider = value; }
        }

        public string WWANDataClass
        {
            get { return this._dataClass; }
            set { this._dataClass = value; }
        }

        public string version
        {
            get { return this._version; }
            set { this._version = value; }
        }

        public string caption
        {
            get { return this._caption; }
            set { this._caption = value; }
        }
    }
}
