using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ValleZa.Communication.Tests
{
    /// <summary>A TcpListener on 127.0.0.1 plays the camera</summary>
    public class CommunicationTCPIPTests
    {
        private static CommunicationTCPIP LinkTo(TcpListener camera)
        {
            // The port comes from the listener's bound endpoint, because Listen asks the system
            // for any free port.
            return new CommunicationTCPIP(new CommunicationTCPIP.TCPIPConfig(IPAddress.Loopback, ((IPEndPoint)camera.LocalEndpoint).Port));
        }

        private static TcpListener Listen()
        {
            // Port 0 lets the system choose a free port, so parallel or repeated runs do not
            // clash.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        [Fact]
        public void LinkOpensSendsReceivesAndCloses()
        {
            using var listener = Listen();
            var link = LinkTo(listener);
            Assert.True(link.Open());
            Assert.True(link.IsOpened());
            // Open has already connected into the listener's backlog, so the accept returns at
            // once.
            using var camera = listener.AcceptTcpClient();
            Assert.True(link.Send(new byte[] { 1, 2 }));
            var sent = new byte[2];
            camera.GetStream().ReadExactly(sent);
            Assert.Equal(new byte[] { 1, 2 }, sent);

            camera.GetStream().Write(new byte[] { 3, 4, 5 });
            Assert.True(SpinWait.SpinUntil(() => link.BytesToRead == 3, 2000));
            Assert.Equal(new byte[] { 3, 4, 5 }, link.Receive(0, 3));
            camera.GetStream().Write(new byte[] { 7 });
            // Offset 1 gives a two-byte buffer whose first byte stays zero.
            Assert.Equal(new byte[] { 0, 7 }, link.Receive(1, 1));
            Assert.True(link.Close());
            Assert.False(link.IsOpened());
            // After Close the link no longer counts as open, so Send reports false without
            // writing.
            Assert.False(link.Send(new byte[] { 1 }));
        }

        [Fact]
        public void WaitForHandShakeReturnsWithTheHandShakeAfterOtherBytes()
        {
            using var listener = Listen();
            var link = LinkTo(listener);
            link.Open();
            using var camera = listener.AcceptTcpClient();
            link.HandShake = 6;
            camera.GetStream().Write(new byte[] { 1, 2, 6 });
            var handshake = new byte[] { 0 };
            link.WaitForHandShake(ref handshake, 2000);
            Assert.Equal(new byte[] { 6 }, handshake);
            link.Close();
        }

        [Fact]
        public void OpenFailsWhereNothingListensAndReceiveGivesNullPastTheTimeOut()
        {
            // A null config makes Open throw inside its try, which is logged and turned into
            // false.
            Assert.False(new CommunicationTCPIP(null).Open());
            var listener = Listen();
            var unanswered = LinkTo(listener);
            // With the listener stopped, the connection is refused and Open reports false.
            listener.Stop();
            Assert.False(unanswered.Open());

            using var camera = Listen();
            var link = LinkTo(camera);
            link.ReadTimeOut = 200;
            link.Open();
            using var client = camera.AcceptTcpClient();
            // Nothing has been written yet, so this read ends after the 200 ms time-out with null.
            Assert.Null(link.Receive(0, 1));
            client.GetStream().Write(new byte[] { 9 });
            // The test expects the link to deliver the next byte after an earlier time-out.
            Assert.Equal(new byte[] { 9 }, link.Receive(0, 1));
            link.Close();
        }

        [Fact]
        public void DataRecievedGivesTheCamerasBytes()
        {
            using var listener = Listen();
            var link = LinkTo(listener);
            link.Open();
            using var camera = listener.AcceptTcpClient();
            // The same event helper as the serial tests checks that the three bytes arrive through
            // DataRecieved.
            Assert.Equal(new byte[] { 7, 8, 9 }, CommunicationRS232Tests.DataRecievedOf(link, 3, () => camera.GetStream().Write(new byte[] { 7, 8, 9 })));
            link.Close();
        }
    }
}
