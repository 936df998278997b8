/*
 * Runs a TCP chat server on port 8888 and supplies the message framing that both the server and
 * the client use. Start launches a background accept loop that gives each connection its own
 * thread in HandleClient. That thread reads the first framed message as a username and registers
 * it in the shared connectedClients dictionary. It then relays each later message as a room
 * broadcast or a direct message, after ContentFilter has checked it. Each server-side write
 * happens while lockObj is held, so two server threads never write to a stream at the same time.
 * Every message is plain text with a prefix such as "MSG:", "DM:", "DMSENT:", "USERS:" or
 * "SYSTEM:", and ends with a NUL character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RetroChatClient
{
    public class ChatServer
    {
        /// <summary>
        /// Maps each username to its connection. Adds and removes happen under lockObj because
        /// Dictionary is not synchronized.
        /// </summary>
        private static Dictionary<string, TcpClient> connectedClients = new Dictionary<string, TcpClient>();
        private static object lockObj = new object();
        private static TcpListener listener;
        /// <summary>
        /// Stops Start from opening a second listener while the accept loop runs. Stop clears it to
        /// end that loop.
        /// </summary>
        private static bool isRunning = false;

        public static void Start()
        {
            if (isRunning) return;

            // The accept loop runs on its own background thread, so Start returns at once and the
            // loop does not keep the process alive.
            Thread serverThread = new Thread(() =>
            {
                isRunning = true;
                int port = 8888;
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                Console.WriteLine($"Server started on port {port}");

                while (isRunning)
                {
                    try
                    {
                        // AcceptTcpClient blocks until a peer connects. After Stop closes the
                        // listener it throws, the empty catch swallows that, and the loop then
                        // sees isRunning as false and exits.
                        TcpClient client = listener.AcceptTcpClient();
                        // One thread per client. Marking it as background keeps open connections
                        // from holding the process open.
                        Thread clientThread = new Thread(HandleClient);
                        clientThread.IsBackground = true;
                        clientThread.Start(client);
                    }
                    catch { }
                }
            });

            serverThread.IsBackground = true;
            serverThread.Start();
        }

        public static void Stop()
        {
            isRunning = false;
            // Closing the listener unblocks the pending accept. The null-conditional covers a Stop
            // called before any Start.
            listener?.Stop();
        }

        private static void HandleClient(object obj)
        {
            TcpClient client = (TcpClient)obj;
            NetworkStream stream = client.GetStream();
            // A single enumerator serves both the username read and the message loop below. Bytes
            // that arrive in the same read as the username stay in its pending text instead of
            // being lost.
            IEnumerator<string> messages = ReadMessages(stream).GetEnumerator();
            string username = null;

            try
            {
                // If the peer disconnects before sending anything, the username becomes "", which
                // fails validation below.
                username = messages.MoveNext() ? messages.Current.Trim() : "";

                // The check and the add share one lock, so two clients racing for the same name
                // cannot both register.
                lock (lockObj)
                {
                    // Every rejection, including an invalid name, gets the reply "USERNAME_TAKEN".
                    // Clearing username stops the finally block from removing or announcing a user
                    // who never joined.
                    if (!IsValidUsername(username) || connectedClients.ContainsKey(username))
                    {
                        WriteMessage(stream, "USERNAME_TAKEN");
                        client.Close();
                        username = null;
                        return;
                    }

                    connectedClients.Add(username, client);
                    WriteMessage(stream, "OK");
                }

                Console.WriteLine($"{username} connected! ({connectedClients.Count} users online)");
                // The new user gets the user list but is excluded from their own join notice.
                BroadcastUserList();
                BroadcastMessage("SERVER", username + " has entered the chat!", username);

                while (messages.MoveNext())
                {
                    string message = messages.Current;

                    // Direct messages arrive as "DM:recipient:text". Splitting into at most two
                    // parts keeps colons inside the text: "DM:bob:at 5:30" gives "bob" and "at
                    // 5:30". A DM with no second colon is dropped without any reply.
                    if (message.StartsWith("DM:"))
                    {
                        string[] parts = message.Substring(3).Split(new[] { ':' }, 2);
                        if (parts.Length == 2)
                        {
                            string reason;
                            if (ContentFilter.ContainsBlockedContent(parts[1], out reason))
                            {
                                SendSystemMessage(username, "Message blocked: " + reason);
                            }
                            else
                            {
                                SendDirectMessage(username, parts[0], parts[1]);
                            }
                        }
                    }
                    else
                    {
                        string reason;
                        if (ContentFilter.ContainsBlockedContent(message, out reason))
                        {
                            SendSystemMessage(username, "Message blocked: " + reason);
                            Console.WriteLine($"{username}: [BLOCKED] {message}");
                        }
                        else
                        {
                            Console.WriteLine($"{username}: {message}");
                            // Passing null as the excluded user also echoes the message back to
                            // its sender, and the sender's client displays it from that echo.
                            BroadcastMessage(username, message, null);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // This runs both when the stream ends and after an exception. Only a user who was
                // registered is removed and announced.
                if (username != null)
                {
                    lock (lockObj)
                    {
                        connectedClients.Remove(username);
                    }
                    Console.WriteLine($"{username} disconnected. ({connectedClients.Count} users online)");
                    BroadcastMessage("SERVER", username + " has left the chat.", username);
                    BroadcastUserList();
                }
                client.Close();
            }
        }

        // Each message on the stream ends with '\0', which no text box can produce:
        // TCP may join messages written close together and split long ones.
        internal static void WriteMessage(NetworkStream stream, string message)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(message + "\0");
            stream.Write(buffer, 0, buffer.Length);
        }

        // Yields each complete message once, keeping an unfinished tail for the next read.
        internal static IEnumerable<string> ReadMessages(NetworkStream stream)
        {
            byte[] buffer = new byte[1024];
            char[] chars = new char[1024];
            Decoder decoder = Encoding.UTF8.GetDecoder();
            string pending = "";
            while (true)
            {
                int end;
                // The stream is read only when no complete message is buffered, so several
                // messages from one read are yielded one per MoveNext call.
                while ((end = pending.IndexOf('\0')) < 0)
                {
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    // A read that returns 0 means the peer closed the connection. Any unfinished
                    // tail is discarded.
                    if (bytesRead == 0) yield break;
                    // The Decoder keeps its state between reads, so a multi-byte UTF-8 character
                    // split across two reads is still decoded correctly.
                    pending += new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                }
                // Example: if pending holds "hi\0yo", this yields "hi" and keeps "yo" until a
                // later read brings its terminating NUL.
                yield return pending.Substring(0, end);
                pending = pending.Substring(end + 1);
            }
        }

        private static bool IsValidUsername(string name)
        {
            // Colons and commas would break the "MSG:sender:" and comma-separated user-list
            // parsing. "SERVER" is reserved in any letter case for server notices.
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(new[] { ':', ',' }) < 0
                && !string.Equals(name, "SERVER", StringComparison.OrdinalIgnoreCase);
        }

        private static void BroadcastMessage(string sender, string message, string excludeUser)
        {
            // Sender names cannot contain ':', so a receiver that splits at the first colon
            // recovers the sender and the full text.
            string fullMessage = "MSG:" + sender + ":" + message;

            lock (lockObj)
            {
                // The loop works on a snapshot taken with ToList because a failed write removes
                // that entry from the dictionary during iteration.
                foreach (var client in connectedClients.ToList())
                {
                    if (client.Key != excludeUser)
                    {
                        try
                        {
                            NetworkStream stream = client.Value.GetStream();
                            WriteMessage(stream, fullMessage);
                        }
                        catch
                        {
                            connectedClients.Remove(client.Key);
                        }
                    }
                }
            }
        }

        private static void SendDirectMessage(string sender, string recipient, string message)
        {
            lock (lockObj)
            {
                // A DM to a user who is not registered is dropped, and the sender gets no notice.
                if (connectedClients.ContainsKey(recipient))
                {
                    string dmMessage = "DM:" + sender + ":" + message;
                    try
                    {
                        NetworkStream stream = connectedClients[recipient].GetStream();
                        WriteMessage(stream, dmMessage);
                        // The sender's "DMSENT:" confirmation is written only after the write to
                        // the recipient succeeds, because a throwing write jumps straight to the
                        // catch.
                        if (connectedClients.ContainsKey(sender))
                        {
                            string senderConfirm = "DMSENT:" + recipient + ":" + message;
                            NetworkStream senderStream = connectedClients[sender].GetStream();
                            WriteMessage(senderStream, senderConfirm);
                        }
                        Console.WriteLine($"DM {sender} -> {recipient}: {message}");
                    }
                    catch { }
                }
            }
        }

        private static void BroadcastUserList()
        {
            lock (lockObj)
            {
                // Example: with alice and bob online this sends "USERS:alice,bob", in the
                // dictionary's enumeration order, to every client including the newcomer.
                string userList = "USERS:" + string.Join(",", connectedClients.Keys);

                foreach (var client in connectedClients.ToList())
                {
                    try
                    {
                        NetworkStream stream = client.Value.GetStream();
                        WriteMessage(stream, userList);
                    }
                    catch
                    {
                        connectedClients.Remove(client.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Used here for filter rejections. The notice is dropped if the user has already been
        /// removed.
        /// </summary>
        private static void SendSystemMessage(string username, string message)
        {
            lock (lockObj)
            {
                if (connectedClients.ContainsKey(username))
                {
                    string sysMessage = "SYSTEM:" + message;
                    try
                    {
                        NetworkStream stream = connectedClients[username].GetStream();
                        WriteMessage(stream, sysMessage);
                    }
                    catch { }
                }
            }
        }
    }
}
