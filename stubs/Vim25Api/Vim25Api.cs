// Stand-in for VMware's vSphere SDK for .NET (Vim25Api): only the members Register_Plugin calls.
// VimService stands in for vCenter: https://HOST/sdk is the file $VCENTER_DIR/HOST.xml.
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
    }

    public class AboutInfo
    {
        public string osType;
        public string apiVersion;
    }

    public class ServiceContent
    {
        public AboutInfo about;
        public ManagedObjectReference extensionManager;
    }

    public class Description
    {
        public string label;
        public string summary;
    }

    public class Extension
    {
        public Description description;
        public string key;
        public string company;
        public string version;
        public DateTime lastHeartbeatTime;
        public ExtensionClientInfo[] client;
        public ExtensionServerInfo[] server;
    }

    public class ExtensionClientInfo
    {
        public string company;
        public Description description;
        public string type;
        public string url;
        public string version;
    }

    public class ExtensionServerInfo
    {
        public string[] adminEmail;
        public string company;
        public Description description;
        public string serverThumbprint;
        public string type;
        public string url;
    }

    public class VCenter
    {
        public string username;
        public string password;
        public AboutInfo about;
        public Extension[] extensionList = new Extension[0];
    }

    public class VimService
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(VCenter));
        private string path;
        private VCenter vcenter;

        public ServiceContent Login(string url, string username, string password)
        {
            path = Path.Combine(Environment.GetEnvironmentVariable("VCENTER_DIR") ?? "stubs/vcenter", new Uri(url).Host + ".xml");
            if (!File.Exists(path))
            {
                throw new Exception("Cannot connect to " + url);
            }
            using (FileStream file = File.OpenRead(path))
            {
                vcenter = (VCenter)serializer.Deserialize(file);
            }
            if (username != vcenter.username || password != vcenter.password)
            {
                throw new Exception("Cannot complete login due to an incorrect user name or password.");
            }
            return new ServiceContent { about = vcenter.about, extensionManager = new ManagedObjectReference() };
        }

        /// <summary>
        /// The managed object obj is ignored here, unlike vSphere, which reads the property of that
        /// object; the name is looked up as a field of the stored VCenter, so a name with no
        /// matching field throws NullReferenceException.
        /// </summary>
        public object GetDynamicProperty(ManagedObjectReference obj, string propertyName)
        {
            return typeof(VCenter).GetField(propertyName).GetValue(vcenter);
        }

        public void RegisterExtension(ManagedObjectReference _this, Extension extension)
        {
            if (Array.Exists(vcenter.extensionList, e => e.key == extension.key))
            {
                throw new Exception("The extension " + extension.key + " is already registered.");
            }
            vcenter.extensionList = [.. vcenter.extensionList, extension];
            Save();
        }

        public void UpdateExtension(ManagedObjectReference _this, Extension extension)
        {
            vcenter.extensionList[IndexOf(extension.key)] = extension;
            Save();
        }

        public void UnregisterExtension(ManagedObjectReference _this, string extensionKey)
        {
            IndexOf(extensionKey);
            vcenter.extensionList = Array.FindAll(vcenter.extensionList, e => e.key != extensionKey);
            Save();
        }

        private int IndexOf(string key)
        {
            int index = Array.FindIndex(vcenter.extensionList, e => e.key == key);
            if (index < 0)
            {
                throw new Exception("The extension " + key + " is not registered.");
            }
            return index;
        }

        private void Save()
        {
            using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteComment(" Stand-in for a vCenter, kept by stubs/Vim25Api ");
                serializer.Serialize(writer, vcenter);
            }
        }
    }
}
