/*
 * Login step that admits a request only when its id header names a device listed in
 * Devices.config, an XML file of device elements with id attributes, kept under the settings path.
 * The file is loaded lazily into one static document shared by all instances. The add, remove and
 * replace methods change that document in memory and write it back after each change. On each
 * request Authenticate drops the cached document so the file is reread. It then looks the ID up,
 * may add it when auto-add is on, records it under this module's ID in the shared user IDs and
 * hands on to the wrapped module.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Specialized;

namespace Quamelor
{
    public class DeviceIDLoginModule : LoginModule
    {

        public DeviceIDLoginModule(LoginModule module)
            : base(module)
        { }

        /// <summary>
        /// Null means either that the file has not been read yet or that a reload was asked for.
        /// </summary>
        private static XmlDocument _devicesDoc = null;
        private static XmlDocument devicesDoc
        {
            get
            {
                if (_devicesDoc == null)
                {
                    // Declared outside the try so the catch can tell whether the failure came from
                    // a file that exists.
                    string path = null;
                    try
                    {
                        _devicesDoc = new XmlDocument();
                        path = Path.Combine(MobileAdminSettings.Instance.Path, "Devices.config");
                        _devicesDoc.Load(path);
                    }
                    catch (Exception)
                    {
                        // A devices file that is there but cannot be read is not replaced by an empty list.
                        _devicesDoc = null;
                        if (File.Exists(path))
                            throw;
                        // With no file yet, an empty root lets lookups and additions work, and the
                        // first save creates the file.
                        _devicesDoc = new XmlDocument();
                        _devicesDoc.LoadXml("<devices></devices>");
                    }
                }
                return _devicesDoc;
            }
        }
        private static void SaveDevicesDoc()
        {
            if (_devicesDoc != null)
            {
                _devicesDoc.Save(Path.Combine(MobileAdminSettings.Instance.Path, "Devices.config"));
            }
        }
        private static XmlNode FindDeviceNode(string deviceID)
        {
            // Only the argument is trimmed; stored IDs are compared exactly, case included, and
            // the first match wins.
            string id = deviceID.Trim();
            foreach (XmlNode deviceNode in devicesDoc.DocumentElement.SelectNodes("device"))
            {
                XmlAttribute idAtt = deviceNode.Attributes["id"];
                if (idAtt != null && idAtt.Value == id)
                    return deviceNode;
            }
            return null;
        }
        /// <summary>
        /// Kept through the settings registry helpers under DeviceIDAutoAdd, off by default.
        /// </summary>
        public static bool CanAutoAddDevice
        {
            get
            {
                return MobileAdminSettings.Instance.GetRegBoolValue("DeviceIDAutoAdd", false);
            }
            set
            {
                MobileAdminSettings.Instance.SetRegBoolValue("DeviceIDAutoAdd", value);
            }
        }
        public static StringCollection DeviceIDList
        {
            get
            {
                StringCollection list = new StringCollection();
                foreach (XmlNode deviceNode in devicesDoc.DocumentElement.SelectNodes("device"))
                {
                    list.Add(deviceNode.Attributes["id"].Value);
                }
                return list;
            }
        }
        
        public static void RemoveDeviceID(string deviceID)
        {
            XmlNode deviceNode = FindDeviceNode(deviceID);
            if (deviceNode != null)
            {
                devicesDoc.DocumentElement.RemoveChild(deviceNode);
                SaveDevicesDoc();
            }
        }
       
        /// <summary>
        /// Adds an unknown device when auto-add is on, or always when an administrator adds it.
        /// </summary>
        public static bool AddDeviceID(string deviceID, bool byAdministrator = false)
        {
            // An ID that is already listed returns true without writing, so calling this for a
            // known device changes nothing.
            XmlNode deviceNode = FindDeviceNode(deviceID);
            if (deviceNode == null)
            {
                if (byAdministrator || CanAutoAddDevice)
                {

                    deviceNode = devicesDoc.CreateElement("device");
                    XmlAttribute idAtt = devicesDoc.CreateAttribute("id");
                    idAtt.Value = deviceID.Trim();
                    deviceNode.Attributes.Append(idAtt);
                    devicesDoc.DocumentElement.AppendChild(deviceNode);

                    SaveDevicesDoc();
                    return true;
                }
                else
                    return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Replaces the whole list with the given IDs, trimmed and in the order given; duplicates
        /// become separate entries, and the method returns true once the save completes.
        /// </summary>
        public static bool SetDeviceIDs(params string[] deviceIDs)
        {
            // The list is read whole (Count) before the nodes are removed from under it.
            XmlNodeList oldNodes = devicesDoc.DocumentElement.SelectNodes("device");
            for (int i = oldNodes.Count - 1; i >= 0; i--)
            {
                devicesDoc.DocumentElement.RemoveChild(oldNodes[i]);
            }

            foreach (string deviceID in deviceIDs)
            {
                XmlNode deviceNode = devicesDoc.CreateElement("device");
                XmlAttribute idAtt = devicesDoc.CreateAttribute("id");
                idAtt.Value = deviceID.Trim();
                deviceNode.Attributes.Append(idAtt);
                devicesDoc.DocumentElement.AppendChild(deviceNode);
            }

            SaveDevicesDoc();
            return true;
        }
                
        public static bool IsValidDeviceID(string deviceID)
        {
            XmlNode deviceNode = FindDeviceNode(deviceID);
            if (deviceNode != null)
                return true;
            else
                return false;
        }
                
        private static readonly object devicesLock = new object();

        public override bool Authenticate()
        {
            // check for DeviceID header
            string deviceID = context.Request.Headers["id"];
            if (deviceID != null)
            {
                bool known;
                lock (devicesLock)
                {
                    // Clearing the cache inside the lock forces the file to be reread, so edits
                    // made to Devices.config outside this process apply from the next request.
                    _devicesDoc = null; //reload
                    // The short-circuit runs AddDeviceID only for unknown IDs; it returns false
                    // when auto-add is off, and the device is then refused.
                    known = IsValidDeviceID(deviceID) || AddDeviceID(deviceID);
                }
                if (known)
                {
                    UserIDs[ModuleID] = deviceID;
                    // Once the device is accepted, the wrapped module decides, and its result
                    // becomes this method's result.
                    return SubAuthenticate(true);
                }
                else
                {
                    exitApp(context.Response, "You are not authorized to access Mobile Admin from this device");
                    // SubAuthenticate(false) skips the wrapped module and only writes the session
                    // header back.
                    return SubAuthenticate(false);
                }
            }
            else
            {
                popupError(context.Response, "Unable to read device ID");
                return SubAuthenticate(false);
            }
        }
        /// <summary>
        /// DEVICE is the key for UserIDs and the prefix of this module's session token.
        /// </summary>
        public override string ModuleID { get { return DeviceID; } }
    }
}
