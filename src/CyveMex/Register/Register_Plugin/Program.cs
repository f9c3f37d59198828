/*
 * Connects to a vCenter server's SDK endpoint with the host, user name and password in args[0..2],
 * prints the server's API version as a "Qmsg:" line, and then checks whether the extension key is
 * already registered. With eight arguments it registers that key, or updates it if present, but
 * only on a non-Linux server whose API version falls inside the given range. With exactly three
 * arguments it unregisters the key if present. Any other count only reports the version.
 */
using System;
using AppUtil;
using Vim25Api;

namespace RegisterPlugin
{
    class Program
    {
        private static void Main(string[] args)
        {
            string sdkurl   = "https://" + args[0] + "/sdk";
            string client_id    = "QLogin" ;
            // The client id and the args are passed as command-line style options, so args[0],
            // args[1] and args[2] must exist or indexing throws before the try block.
            ExtendedAppUtil cb = ExtendedAppUtil.initialize(client_id, new String[] { "--url", sdkurl, "--username", args[1], "--password", args[2] });
            try
            {
                cb.connectWithoutException();
                // An osType of "linux-x64" is how this code identifies an appliance; the same test
                // later blocks registration.
                if (cb.getServiceConnectionV25().ServiceContent.about.osType.Equals("linux-x64"))
                {
                    System.Console.WriteLine("This is VCSA");
                }

                System.Console.WriteLine("Qmsg:vcenter_version{0}", cb.getServiceConnectionV25().ServiceContent.about.apiVersion);
            }
            catch (Exception e)
            {
                // Connection or lookup failures are reported on the same "Qmsg:" channel and end
                // the run before any extension work.
                System.Console.WriteLine("Qmsg:error_msg{0}", e.Message);
                return;
            }

            ManagedObjectReference mo_extension_manager = cb.getServiceConnectionV25().ServiceContent.extensionManager;
            int bexist = 0;
            // bexist becomes 1 only if an existing extension's key matches exactly; it decides
            // between register and update, and whether unregister runs.
            foreach (Extension extension in (Extension[])cb.getServiceUtilV25().GetDynamicProperty(mo_extension_manager, "extensionList"))
            {
                if (extension.key == "com.zenratec.vwcp.cyvemex")
                {
                    bexist = 1;
                    break;
                }
            }

            // In this mode args[3] is the plugin host, args[4] the server thumbprint, args[5] the
            // plugin version, and args[6..7] the inclusive version range.
            if (args.Length == 8)
            {
                string vCenterMinVersion    = args[6];
                string vCenterMaxVersion    = args[7];
                bool isVCSA                 = cb.getServiceConnectionV25().ServiceContent.about.osType.Equals("linux-x64");
                
                if(isVCSA || !IsSupported(cb.getServiceConnectionV25().ServiceContent.about.apiVersion, vCenterMinVersion, vCenterMaxVersion)){
                    return;
                }
                Description desc = new Description();
                desc.label = "ZENRATEC vSphere Web Client Plugin";
                desc.summary = "ZENRATEC vSphere Web Client Plugin";
                Extension extnInfo = new Extension();
                extnInfo.description = desc;
                extnInfo.key = "com.zenratec.vwcp.cyvemex";
                extnInfo.company = "ZENRATEC System, Inc.";
                extnInfo.version = args[5];
                extnInfo.lastHeartbeatTime = DateTime.Now;
                ExtensionClientInfo client = new ExtensionClientInfo();
                client.company = "ZENRATEC System, Inc.";
                client.description = desc;
                client.type = "vsphere-client-serenity";
                // Client and server entries point at the same bundle URL on port 11168 of args[3].
                client.url = "https://" + args[3] + ":11168/cyvemex_bundle";
                client.version = args[5];
                ExtensionServerInfo server = new ExtensionServerInfo();
                server.adminEmail = new string[] { "root@localhost" };
                server.company = "ZENRATEC System, Inc.";
                server.description = desc;
                server.serverThumbprint = args[4];
                server.type = "vsphere-client-serenity";
                server.url = "https://" + args[3] + ":11168/cyvemex_bundle";
                extnInfo.client = new ExtensionClientInfo[] { client };
                extnInfo.server = new ExtensionServerInfo[] { server };

                try
                {
                    // The existence flag, gathered earlier, selects the call.
                    if (bexist == 0)
                    {
                        cb.getServiceConnectionV25().Service.RegisterExtension(mo_extension_manager, extnInfo);
                    }
                    else
                    {
                        cb.getServiceConnectionV25().Service.UpdateExtension(mo_extension_manager, extnInfo);
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Qmsg:error_msg{0}", e.Message);
                    return;
                }
            }

            // The three-argument form carries only credentials, so it is used for removal. Nothing
            // happens if the key was not found.
            if (args.Length == 3 )
            {
                if (bexist == 1)
                {
                    try
                    {
                        cb.getServiceConnectionV25().Service.UnregisterExtension(mo_extension_manager, "com.zenratec.vwcp.cyvemex");
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine("Qmsg:error_msg{0}", e.Message);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when all three strings parse as System.Version and min &lt;= current
        /// &lt;= max. For example, current "6.5" with range "6.0"–"6.7" gives true, and "7.0" gives
        /// false.
        /// </summary>
        private static bool IsSupported(string currentVCenterVersion, string vCenterMinVersion, string vCenterMaxVersion)
        {
            if (currentVCenterVersion == null || vCenterMinVersion == null || vCenterMaxVersion == null)
            {
                return false;
            }
            // Empty strings would make the Version constructor throw anyway; they are rejected
            // early with the same false result.
            if (currentVCenterVersion.Length == 0 ||  vCenterMinVersion.Length == 0 || vCenterMaxVersion.Length == 0 ){
                return false;
            }

            try
            {
                // A single-part string such as "6" or any non-numeric part throws here and is
                // caught as unsupported. Missing parts compare lower, so "6.0" is below "6.0.0".
                Version current = new Version(currentVCenterVersion);
                Version min     = new Version(vCenterMinVersion);
                Version max     = new Version(vCenterMaxVersion);

                if (current.CompareTo(min) >= 0 && current.CompareTo(max) <= 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

}
