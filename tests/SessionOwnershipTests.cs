using System.IO;
using Xunit;

namespace SuporteRemoto.Tests
{
    public class SessionOwnershipTests
    {
        // Recovery rests on this rule: a journaled tunnel name is taken back only in the exact
        // shape that a fresh identity has.
        [Fact]
        public void RecoveredTunnelKeepsOnlyTheFreshShape()
        {
            Assert.Matches(@"\Asr[0-9a-f]{16}\z", new SessionOwnership().TunnelName);
            SessionOwnership recovered = new SessionOwnership("sr0a1b2c3d4e5f6071");
            Assert.Equal("sr0a1b2c3d4e5f6071", recovered.TunnelName);
            Assert.Equal("WireGuardTunnel$sr0a1b2c3d4e5f6071", recovered.ServiceName);
            foreach (string tampered in new[] { "sr0A1B2C3D4E5F6071", "sr0a1b2c3d4e5f607", "sr0a1b2c3d4e5f6071\n", "wg0a1b2c3d4e5f6071" })
                Assert.Throws<IOException>(() => new SessionOwnership(tampered));
        }
    }
}
