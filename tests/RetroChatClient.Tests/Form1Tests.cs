/*
 * Drives a real Form1 against the shared chat server without ever showing the form. It sets
 * private state and calls private methods through reflection, and it pumps the message loop so
 * that the form's updates run on the test thread. Users, Chat and TypeAndSend find the form's
 * controls by type, so each relies on the form having exactly one list box, one rich text box and
 * one text box. Each test logs in, acts either through the form or through a RawClient, and then
 * waits for the list, the chat text or the status label to change. Every test leaves the chat in a
 * finally block, which keeps its user from staying on the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RetroChatClient.Tests
{
    public class Form1Tests
    {
        // Form1 logged in through its own ConnectToServer, as its Load handler does after the dialogs.
        private static Form1 LogIn(string name)
        {
            // Connecting once and closing at once makes sure the server is started and listening
            // before the form connects.
            RawClient.Connect().Close();
            Form1 form = new Form1();
            // Reading Handle creates the window handle without showing the form.
            IntPtr handle = form.Handle;
            // Sets the name ConnectToServer will log in with, in place of the one the login
            // dialogs would supply.
            typeof(Form1).GetField("username", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, name);
            typeof(Form1).GetMethod("ConnectToServer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { "127.0.0.1" });
            return form;
        }

        // Closing the window disconnects; Close() on a form never shown does not reach OnFormClosing.
        private static void Leave(Form1 form)
        {
            // Calling OnFormClosing directly runs the form's disconnect path, and Dispose then
            // frees the window.
            typeof(Form1).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new FormClosingEventArgs(CloseReason.UserClosing, false) });
            form.Dispose();
        }

        private static void PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Application.DoEvents runs queued window messages, so whatever the form has posted
            // for its UI is applied before the condition is checked again; after 5 s the test
            // fails.
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Application.DoEvents();
            }
        }

        private static string[] Users(Form1 form)
        {
            // The names are sorted, so the check does not depend on the order the list box shows
            // them in.
            return form.Controls.OfType<ListBox>().Single().Items.Cast<string>().OrderBy(user => user).ToArray();
        }

        private static string Chat(Form1 form)
        {
            return form.Controls.OfType<RichTextBox>().Single().Text;
        }

        // Types into the message box and presses Send; returns what the box then holds.
        private static string TypeAndSend(Form1 form, string text)
        {
            TextBox box = form.Controls.OfType<TextBox>().Single();
            box.Text = text;
            // PerformClick needs a shown form; raise the button's Click as a click does.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form.Controls.OfType<Button>().Single(b => b.Text == "Send"), new object[] { EventArgs.Empty });
            // The box's text after the click tells whether the send cleared it or kept it.
            return box.Text;
        }

        [Fact]
        public void ListAndChatFollowAnotherUsersVisit()
        {
            Form1 alice = LogIn("alice");
            try
            {
                // The form's own user must show up in its list before another user joins.
                PumpUntil(() => Users(alice).SequenceEqual(new[] { "alice" }));
                using (RawClient bob = new RawClient("bob"))
                {
                    // Bob's join must add him to alice's list, and his leave must remove him
                    // again.
                    PumpUntil(() => Users(alice).SequenceEqual(new[] { "alice", "bob" }));
                    bob.Send("hi alice");
                    // A "DM:name:text" frame must reach only alice, and it shows as "[DM] bob:
                    // just you".
                    bob.Send("DM:alice:just you");
                    PumpUntil(() => Chat(alice).Contains("[DM] bob: just you\n"));
                }
                PumpUntil(() => Users(alice).SequenceEqual(new[] { "alice" }));
                PumpUntil(() => Chat(alice).Contains("SERVER: bob has left the chat.\n"));
                // Leave notices of earlier tests' users may come late; bob's lines are what counts.
                Assert.Equal(new[] { "SERVER: bob has entered the chat!", "bob: hi alice", "[DM] bob: just you", "SERVER: bob has left the chat." },
                    Chat(alice).Split('\n').Where(line => line.Contains("bob")));
            }
            finally
            {
                Leave(alice);
            }
        }

        [Fact]
        public void SenderSeesOwnMessageOnceAndBlockedOnlyAsSystemLine()
        {
            Form1 amy = LogIn("amy");
            try
            {
                // The blocked message must not appear as an "amy:" line; it must show only as a
                // "[SYSTEM]" line.
                TypeAndSend(amy, "shit happens");
                TypeAndSend(amy, "hello all");
                PumpUntil(() => Chat(amy).Contains("amy: hello all\n"));
                // Join and leave notices start with "SERVER: " and are filtered out. The trailing
                // "" comes from the '\n' that ends the last line. The expected order also shows
                // the sender's own line appears exactly once.
                Assert.Equal(new[] { "[SYSTEM] Message blocked: Message contains profanity", "amy: hello all", "" },
                    Chat(amy).Split('\n').Where(line => !line.StartsWith("SERVER: ")));
            }
            finally
            {
                Leave(amy);
            }
        }

        [Fact]
        public void SendAfterServerDroppedUserKeepsTextAndSaysNotConnected()
        {
            Form1 ann = LogIn("ann");
            // The server-side connection is closed under the server's own lock, so the dictionary
            // is not read while server threads change it.
            try
            {
                // The server drops ann, as when the hosting copy is closed.
                lock (typeof(ChatServer).GetField("lockObj", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                {
                    ((Dictionary<string, TcpClient>)typeof(ChatServer).GetField("connectedClients", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))["ann"].Close();
                }
                // A write may still go out before the connection is seen to be gone.
                PumpUntil(() => TypeAndSend(ann, "anyone there?") == "anyone there?");
                // Once a send fails, the form must keep the typed text and its status label must
                // read "Not connected".
                Assert.Contains(ann.Controls.OfType<Label>(), label => label.Text == "Not connected");
            }
            finally
            {
                Leave(ann);
            }
        }
    }
}
