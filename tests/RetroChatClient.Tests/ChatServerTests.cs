using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RetroChatClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RetroChatClient.Tests
{
    // A raw client of the chat protocol, as Form1 speaks it.
    internal sealed class RawClient : IDisposable
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        /// <summary>
        /// Holds every decoded byte read so far and is never cleared, so WaitFor can find text that
        /// arrived in an earlier read.
        /// </summary>
        private readonly StringBuilder received = new StringBuilder();

        public RawClient(string name)
        {
            client = Connect();
            stream = client.GetStream();
            // Makes a blocked Read throw after 5 s, so a frame that never comes fails the test
            // instead of hanging it.
            stream.ReadTimeout = 5000;
            // The name is the first frame, and the handshake ends with the server's "OK" frame;
            // only then is the client in the chat.
            Send(name);
            WaitFor("OK\0");
        }

        // Starts the server once and connects as soon as it listens.
        public static TcpClient Connect()
        {
            ChatServer.Start();
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                // Connection is refused until the server listens, so this retries every 100 ms;
                // after 5 s the SocketException is no longer caught and escapes.
                try
                {
                    return new TcpClient("127.0.0.1", 8888);
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < 5000)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Send(string message)
        {
            // The NUL appended here ends the frame; NULs inside the message split it into several
            // frames.
            byte[] buffer = Encoding.UTF8.GetBytes(message + "\0");
            stream.Write(buffer, 0, buffer.Length);
        }

        // Reads until the text has come, and returns all that was read so far.
        public string WaitFor(string text)
        {
            byte[] buffer = new byte[1024];
            // Searches the whole accumulated text, so a frame split across two reads is still
            // found once its second part arrives.
            while (!received.ToString().Contains(text))
            {
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                // A read of zero bytes means the server closed the connection; the text read so
                // far goes into the message.
                if (bytesRead == 0) throw new InvalidOperationException("Closed before " + text + ": " + received);
                received.Append(Encoding.UTF8.GetString(buffer, 0, bytesRead));
            }
            return received.ToString();
        }

        public void Dispose()
        {
            client.Close();
        }
    }

    public class ChatServerTests
    {
        [Fact]
        public void BlockedMessageGoesBackToSenderOnly()
        {
            using (RawClient carol = new RawClient("carol"))
            using (RawClient dave = new RawClient("dave"))
            {
                // The server must answer the sender with a SYSTEM line and must not relay the
                // blocked text.
                carol.Send("shit");
                carol.WaitFor("SYSTEM:Message blocked: Message contains profanity");
                // The later "hi" shows the block did not cut carol off, and dave's read up to it
                // must hold no trace of the blocked frame.
                carol.Send("hi");
                Assert.DoesNotContain("shit", dave.WaitFor("MSG:carol:hi"));
            }
        }

        [Fact]
        public void MessagesWrittenTogetherAreHandledEachOnItsOwn()
        {
            using (RawClient frank = new RawClient("frank"))
            using (RawClient erin = new RawClient("erin\0first"))
            {
                // Name and first message came in one write, and this write holds two frames; the
                // server must split each on NUL.
                erin.Send("second\0third");
                // The leading NUL pins each match to a whole frame, so a part of a frame cannot
                // match.
                frank.WaitFor("\0MSG:erin:first\0");
                frank.WaitFor("\0MSG:erin:second\0");
                frank.WaitFor("\0MSG:erin:third\0");
            }
        }
    }
}
