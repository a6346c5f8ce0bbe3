using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;
using log4net;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    /// <summary>
    ///     This class wraps a Dictionary&lt;IDownloadObject,PnPDevice&gt; so it can be serialized to an xml file
    /// </summary>
    public class DownloadListWrapper : IXmlSerializable
    {
        #region Static Fields

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        #endregion

        #region Fields

        /// <summary>
        /// Keyed by the job's BigId. Holds only live jobs and is never serialized, so after a
        /// restart it is rebuilt from recovered transfer jobs.
        /// </summary>
        private readonly Dictionary<Guid, IDownloadObject> _map;
        /// <summary>
        /// Recursion is allowed so a thread already holding the lock can enter it again without
        /// throwing.
        /// </summary>
        private readonly ReaderWriterLockSlim _pnpDeviceMapSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Only this map is written to and read from XML. It stays null until the first Add or a
        /// successful ReadXml.
        /// </summary>
        private SerializableDictionary<Guid, UpdateInfo> _pnpDeviceMap;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Default empty constructor
        /// </summary>
        public DownloadListWrapper()
        {
            _map = new Dictionary<Guid, IDownloadObject>();
        }

        /// <summary>
        /// Links each recovered job to its saved UpdateInfo by BigId. A job with no link and no
        /// saved entry is deleted instead of being kept, so every job in _map has a
        /// LinkedPnpDevice.
        /// </summary>
        public void AddRecoveredItems(IList<IDownloadObject> list)
        {
            Log.InfoFormat("Adding {0} recovered items back to map.", list.Count);
            foreach (var item in list) Log.InfoFormat("\t{0} is in state {1}", item.BigId, item.State);
            // The null check is needed because the map is null when nothing was ever added or
            // deserialized.
            if (_pnpDeviceMap != null)
            {
                Log.InfoFormat("_pnpDeviceMap contains {0} object(s)", _pnpDeviceMap.Count);
                // Dump all the entries that we have
                foreach (var pnp in _pnpDeviceMap) Log.InfoFormat("\tPID:{0} {1}", pnp.Value.packageID, pnp.Value.display);
            }
            Log.DebugFormat("AddRecoveredItems({0} items)", list.Count);
            // An item that fails to link or delete is logged and skipped; the items after it are
            // still added. The lock is always released.
            try
            {
                // Take a write lock, so that deleting an unmatched job may remove it (Remove)
                _pnpDeviceMapSync.EnterWriteLock();

                // Jobs whose BigId is already in _map are skipped, so recovering the same job
                // twice adds it once.
                foreach (var item in list)
                    // We should only add it back if it doesn't already exist in the map.
                    if (!_map.ContainsKey(item.BigId))
                    try
                    {
                        var add = true;
                        if (item.LinkedPnpDevice == null)
                        {
                            if (_pnpDeviceMap != null && _pnpDeviceMap.ContainsKey(item.BigId))
                            {
                                Log.InfoFormat("Linking recovered item {0} with pnpDevice {1}.", item.BigId, _pnpDeviceMap[item.BigId].packageID);
                                item.SetLinkedPnpDevice(_pnpDeviceMap[item.BigId]);
                            }
                            else
                            {
                                Log.WarnFormat("_pnpDeviceMap doesn't have object that matches recovered job DID:{0}-PID:{1}-GUID:{2}; Deleting it.", item.DId, item.PId, item.BigId);
                                add = false;
                                item.Delete();
                            }
                        }
                        // Jobs that already carried a LinkedPnpDevice are added without checking
                        // the saved map.
                        if (add) _map.Add(item.BigId, item);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("Failed to recover job {0}.", item.BigId), ex);
                    }
            }
            catch
            {
            }
            finally
            {
                _pnpDeviceMapSync.ExitWriteLock();
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Returns a list of all IDownloadObject in the current wrapper that have not completed or failed successfully.
        /// </summary>
        public IList<IDownloadObject> WorkingList
        {
            // Returns a snapshot copy, so callers may iterate it while _map changes.
            get { return _map.Values.ToList(); }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Add an item to the serialization map
        /// </summary>
        /// <param name="item">The item to add</param>
        public void Add(IDownloadObject item)
        {
            // Insert file info into the deviceMap object.
            UpdateInfo di = item.LinkedPnpDevice;
            // The BigId is computed before the null check, so GetBigId is reached with a null
            // UpdateInfo.
            var bigId = UpdateInfo.GetBigId(di);
            if (di == null)
            {
                Log.ErrorFormat("item.linkedDD is null; Item not added to download list.");
                return;
            }
            // A duplicate is rejected before the write lock is taken, so the saved map is left
            // unchanged.
            if (_map.ContainsKey(bigId))
            {
                Log.ErrorFormat("_map.ContainsKey(bigID) is true; Item not added to download list.");
                return;
            }
            // Make sure that item and map are thread safe
            try
            {
                // Only _pnpDeviceMap is guarded by this lock. _map is touched outside it and
                // relies on callers being single-threaded.
                _pnpDeviceMapSync.EnterWriteLock();

                if (_pnpDeviceMap == null)
                {
                    Log.InfoFormat("Initializing _pnpDeviceMap object.");
                    _pnpDeviceMap = new SerializableDictionary<Guid, UpdateInfo>();
                }
                // Insert download location in the device map
                if (_pnpDeviceMap.ContainsKey(bigId))
                {
                    // Only DownloadUrl is refreshed on an existing entry. Every other stored field
                    // keeps its earlier value.
                    _pnpDeviceMap[bigId].DownloadUrl = di.DownloadUrl;
                    // Log it, something may be going wrong
                    Log.InfoFormat("Inserted job DID:{0}-PID:{1} already exists in _pnpDeviceMap. Locations will be updated.", item.DId, item.PId);
                }
                else
                {
                    _pnpDeviceMap.Add(bigId, di);
                }
            }
            finally
            {
                _pnpDeviceMapSync.ExitWriteLock();
            }

            // Add the item to the eponymous collection
            _map.Add(bigId, item); // Store bigId==>Item map
        }

        /// <summary>
        /// Checks only the live job map. An entry left over in the saved map does not block
        /// re-adding.
        /// </summary>
        public bool CanAdd(UpdateInfo pnpDevice)
        {
            return !_map.ContainsKey(UpdateInfo.GetBigId(pnpDevice));
        }

        /// <summary>
        ///     This is a required interface method.  We return null since there are no schema requirements for serialization
        /// </summary>
        /// <returns></returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        ///     Read the xml and build the queue
        /// </summary>
        /// <param name="reader">reader to read from</param>
        public void ReadXml(XmlReader reader)
        {
            try
            {
                _pnpDeviceMapSync.EnterWriteLock();
                // A failed read is logged and leaves _pnpDeviceMap as it was, which is null on a
                // fresh wrapper.
                if (reader.Read())
                {
                    // Only deserialize the device map
                    reader.ReadStartElement("_pnpDeviceMap");
                    var serializer = new XmlSerializer(typeof (SerializableDictionary<Guid, UpdateInfo>));
                    _pnpDeviceMap = (SerializableDictionary<Guid, UpdateInfo>) serializer.Deserialize(reader);
                    reader.ReadEndElement();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to read the saved download list.", ex);
            }
            finally
            {
                _pnpDeviceMapSync.ExitWriteLock();
            }
        }

        /// <summary>
        ///     Remove the specified item from the serialization map
        /// </summary>
        /// <param name="item">The item to remove</param>
        public void Remove(IDownloadObject item)
        {
            if (_map.ContainsKey(item.BigId)) _map.Remove(item.BigId);
            // The saved UpdateInfo entry goes too, so it is not written out again.
            try
            {
                _pnpDeviceMapSync.EnterWriteLock();
                if (_pnpDeviceMap != null) _pnpDeviceMap.Remove(item.BigId);
            }
            finally
            {
                _pnpDeviceMapSync.ExitWriteLock();
            }
        }

        /// <summary>
        ///     Write the serialized map out to xml
        /// </summary>
        /// <param name="writer">The xmlTextWriter to write out the object to.</param>
        public void WriteXml(XmlWriter writer)
        {
            // Make sure that object is thread safe
            try
            {
                _pnpDeviceMapSync.EnterReadLock();
                // With a null map nothing is written, so ReadXml finds no element and the map
                // stays null.
                if (_pnpDeviceMap != null)
                {
                    writer.WriteStartElement("_pnpDeviceMap");
                    var serializer = new XmlSerializer(_pnpDeviceMap.GetType());
                    serializer.Serialize(writer, _pnpDeviceMap);
                    writer.WriteEndElement();
                }
            }
            finally
            {
                _pnpDeviceMapSync.ExitReadLock();
            }
        }

        #endregion
    }
}
