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
        private static Dictionary<string, TcpClient> connectedClients = new Dictionary<string, TcpClient>();
        private static object lockObj = new object();
        private static TcpListener listener;
        private static bool isRunning = false;

        public static void Start()
        {
            if (isRunning) return;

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
                        TcpClient client = listener.AcceptTcpClient();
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
            listener?.Stop();
        }

        private static void HandleClient(object obj)
        {
            TcpClient client = (TcpClient)obj;
            NetworkStream stream = client.GetStream();
            byte[] buffer = new byte[1024];
            string username = null;

            try
            {
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                username = Encoding.UTF8.GetString(buffer, 0, bytesRead).Trim();

                lock (lockObj)
                {
                    if (!IsValidUsername(username) || connectedClients.ContainsKey(username))
                    {
                        byte[] rejectMsg = Encoding.UTF8.GetBytes("USERNAME_TAKEN");
                        stream.Write(rejectMsg, 0, rejectMsg.Length);
                        client.Close();
                        username = null;
                        return;
                    }

                    connectedClients.Add(username, client);
                    byte[] acceptMsg = Encoding.UTF8.GetBytes("OK");
                    stream.Write(acceptMsg, 0, acceptMsg.Length);
                }

                Console.WriteLine($"{username} connected! ({connectedClients.Count} users online)");
                BroadcastUserList();
                BroadcastMessage("SERVER", username + " has entered the chat!", username);

                while (true)
                {
                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0) break;

                    string message = Encoding.UTF8.GetString(buffer, 0, bytesRead);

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
                            BroadcastMessage(username, message, null);
                        }
                    }
                }
            }
            catch { }
            finally
            {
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

        private static bool IsValidUsername(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(new[] { ':', ',' }) < 0
                && !string.Equals(name, "SERVER", StringComparison.OrdinalIgnoreCase);
        }

        private static void BroadcastMessage(string sender, string message, string excludeUser)
        {
            string fullMessage = "MSG:" + sender + ":" + message;
            byte[] buffer = Encoding.UTF8.GetBytes(fullMessage);

            lock (lockObj)
            {
                foreach (var client in connectedClients.ToList())
                {
                    if (client.Key != excludeUser)
                    {
                        try
                        {
                            NetworkStream stream = client.Value.GetStream();
                            stream.Write(buffer, 0, buffer.Length);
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
                if (connectedClients.ContainsKey(recipient))
                {
                    string dmMessage = "DM:" + sender + ":" + message;
                    byte[] buffer = Encoding.UTF8.GetBytes(dmMessage);
                    try
                    {
                        NetworkStream stream = connectedClients[recipient].GetStream();
                        stream.Write(buffer, 0, buffer.Length);
                        if (connectedClients.ContainsKey(sender))
                        {
                            string senderConfirm = "DMSENT:" + recipient + ":" + message;
                            byte[] confirmBuffer = Encoding.UTF8.GetBytes(senderConfirm);
                            NetworkStream senderStream = connectedClients[sender].GetStream();
                            senderStream.Write(confirmBuffer, 0, confirmBuffer.Length);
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
                string userList = "USERS:" + string.Join(",", connectedClients.Keys);
                byte[] buffer = Encoding.UTF8.GetBytes(userList);

                foreach (var client in connectedClients.ToList())
                {
                    try
                    {
                        NetworkStream stream = client.Value.GetStream();
                        stream.Write(buffer, 0, buffer.Length);
                    }
                    catch
                    {
                        connectedClients.Remove(client.Key);
                    }
                }
            }
        }

        private static void SendSystemMessage(string username, string message)
        {
            lock (lockObj)
            {
                if (connectedClients.ContainsKey(username))
                {
                    string sysMessage = "SYSTEM:" + message;
                    byte[] buffer = Encoding.UTF8.GetBytes(sysMessage);
                    try
                    {
                        NetworkStream stream = connectedClients[username].GetStream();
                        stream.Write(buffer, 0, buffer.Length);
                    }
                    catch { }
                }
            }
        }
    }
}
