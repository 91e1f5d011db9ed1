using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ReaderUtils.Tests
{
	public class ReaderHelperTests
	{
		[Fact]
		public void HostFacts_ComeFromThisMachineAndTheEntryAssembly()
		{
			IPAddress first = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
			Assert.Equal(first?.ToString() ?? "", ReaderHelper.GetMyIPaddress());

			// Under xunit with appDomain denied, the entry assembly is the test host.
			Assert.Equal("testhost", ReaderHelper.AppName);
			Assert.Equal("15.0.0.0", ReaderHelper.AppVersion);
			Assert.Equal("Microsoft Corporation", ReaderHelper.CompanyName);
			// The test host has no description and no GUID.
			Assert.Equal("", ReaderHelper.AppDescription);
			Assert.Equal("", ReaderHelper.AppGuid);
		}
	}
}
