// Stand-in for AppUtil of VMware's vSphere SDK for .NET: the members Register_Plugin calls.
using System.Collections.Generic;
using Vim25Api;

namespace AppUtil
{
    public class ExtendedAppUtil
    {
        private Dictionary<string, string> options = new Dictionary<string, string>();
        public VimService Service = new VimService();
        public ServiceContent ServiceContent;

        public static ExtendedAppUtil initialize(string name, string[] args)
        {
            ExtendedAppUtil cb = new ExtendedAppUtil();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                cb.options[args[i]] = args[i + 1];
            }
            return cb;
        }

        public void connectWithoutException()
        {
            ServiceContent = Service.Login(options["--url"], options["--username"], options["--password"]);
        }

        public ExtendedAppUtil getServiceConnectionV25()
        {
            return this;
        }

        public VimService getServiceUtilV25()
        {
            return Service;
        }
    }
}
