using System.Collections.Generic;
using HAUtility.Network;
using Xunit;

namespace HAClientService.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void TargetAddressesAreAddedAndRemovedOnceAndAFailedNetshIsAnError()
        {
            try
            {
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR, NetworkConfigurator.AddIP("lo", "127.0.30.1,127.0.30.2", "255.255.255.255,255.255.255.255", false));
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR, NetworkConfigurator.AddIP("lo", "127.0.30.1", "255.255.255.255", false));
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR, NetworkConfigurator.RemoveIP("lo", "127.0.30.1,127.0.30.2"));
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NO_ERROR, NetworkConfigurator.RemoveIP("lo", "127.0.30.1"));
                Assert.Equal(NetworkConfigurator.NETWORKCONFIGURATOR_ERROR.NETSH_FAILED, NetworkConfigurator.AddIP("nosuchnic", "127.0.30.3", "255.255.255.255", false));

                Dictionary<string, NetworkConfigurator.NIC_STATUS> status;
                NetworkConfigurator.GetNICStatus("lo,nosuchnic", out status);
                Assert.Equal(NetworkConfigurator.NIC_STATUS.UP, status["lo"]);
                Assert.Equal(NetworkConfigurator.NIC_STATUS.INVALID, status["nosuchnic"]);
            }
            finally
            {
                NetworkConfigurator.RemoveIP("lo", "127.0.30.1,127.0.30.2");
            }
        }
    }
}
