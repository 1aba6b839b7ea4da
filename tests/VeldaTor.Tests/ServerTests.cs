using System;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace VeldaTor.Tests
{
    /// <summary>
    /// The tablet server's own rules, with Prepar3D v4 connected.
    /// </summary>
    [Collection("Program")]
    public class ServerTests
    {
        private readonly ProgramFixture program;

        public ServerTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void MessagesAreFramedByEofAndBroadcastsReachEveryClient()
        {
            using (TabletClient first = new P3DTests(program).Connect())
            using (TabletClient second = new TabletClient())
            using (TcpClient raw = new TcpClient("127.0.0.1", 51001))
            {
                // A message split over two writes, then an unknown command and a request in one.
                NetworkStream stream = raw.GetStream();
                byte[] part = Encoding.UTF8.GetBytes("request>>airp");
                stream.Write(part, 0, part.Length);
                stream.Flush();
                System.Threading.Thread.Sleep(200);
                part = Encoding.UTF8.GetBytes("ortcount<EOF>nonsense>>1<EOF>request>>engines<EOF>");
                stream.Write(part, 0, part.Length);
                var reader = new System.IO.StreamReader(stream);
                var buffer = new char[256];
                string replies = "<EOF>";
                Assert.True(ProgramFixture.Wait(() =>
                {
                    replies += new string(buffer, 0, reader.Read(buffer, 0, buffer.Length));
                    return replies.Contains("engines>>");
                }, 10000));
                int count = replies.IndexOf("<EOF>airportcount>>12<EOF>");
                Assert.InRange(count, 0, replies.IndexOf("<EOF>engines>>1<EOF>"));
                raw.Close();

                // A client that has gone is dropped; the others still get what goes to everyone.
                first.Send("failure", "reset");
                Assert.StartsWith("failures>>Systems::Brakes::0", first.WaitFor("failures>>"));
                Assert.StartsWith("failures>>Systems::Brakes::0", second.WaitFor("failures>>"));
            }
        }
    }
}
