using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace ReaderUtils
{
	public static class ReaderHelper
	{
		/// <summary>
		/// Returns the first IPv4 address in the DNS entry for this host name, in the order DNS
		/// returns them. IPv6 addresses are skipped, and having no IPv4 address gives an empty
		/// string.
		/// </summary>
		public static string GetMyIPaddress()
		{
			foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
			{
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					return ip.ToString();
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Gets GUID of the executed assembly.
		/// </summary>
		public static string AppGuid
		{
            // These properties read the entry assembly, which is the host executable, not this
            // library.
            get
            {
                // Get the GUID from the assembly
                object[] objects = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
                if (objects.Length == 0)
                    return string.Empty;
                return ((System.Runtime.InteropServices.GuidAttribute)objects[0]).Value.ToUpper();
            }		
		}

        /// <summary>
        /// Gets version information for the executed assembly.
        /// </summary>
        public static string AppVersion
		{
            // Four-part text, for example 1.2.0.0.
            get
            {
                // Get version info
                return Assembly.GetEntryAssembly().GetName().Version.ToString();
            }		
			
		}


		/// <summary>
		/// Gets product name information for the executed assembly.
		/// </summary>
		public static string AppName
		{			
			get
			{
				string retVal = string.Empty;
				// Get the product name from the assembly
				object[] objects = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
				// An absent attribute gives an empty string. Description and company behave the
				// same way.
				if (objects.Length > 0)
					retVal = (objects[0] as AssemblyProductAttribute).Product;
				return retVal;
			}		
        }

		/// <summary>
		/// Gets description information for the executed assembly.
		/// </summary>
		public static string AppDescription
        {
            get
            {
                string retVal = string.Empty;
                // Get the description from the assembly
                object[] objects = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (objects.Length > 0)
                    retVal = (objects[0] as AssemblyDescriptionAttribute).Description;
                return retVal;
            }		
		}

		/// <summary>
		/// Gets company information for the executed assembly.
		/// </summary>
		public static string CompanyName
		{
            get
            {
                string retVal = string.Empty;
                // Get the company name from the assembly
                object[] objects = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (objects.Length > 0)
                    retVal = (objects[0] as AssemblyCompanyAttribute).Company;
                return retVal;
            }		
		}
	}
}
