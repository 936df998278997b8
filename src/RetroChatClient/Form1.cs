/*
 * Provides the chat client window. On load it can start the in-process ChatServer, then shows a
 * modal login that connects to port 8888 and sends the username as the first framed message. It
 * waits for the server's reply, and any reply other than "USERNAME_TAKEN" counts as accepted.
 * After login, a background thread keeps reading from the same message enumerator and parses each
 * prefixed message. It marshals every UI change onto the UI thread with Invoke. Sending runs on
 * the UI thread: plain text for the room and "DM:recipient:text" for direct messages, both written
 * through ChatServer.WriteMessage on the shared stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RetroChatClient
{
    public partial class Form1 : Form
    {
        private TcpClient client;
        /// <summary>
        /// Set by ConnectToServer and then shared by SendMessage and the DM dialog for every
        /// outgoing write.
        /// </summary>
        private NetworkStream stream;
        private Thread receiveThread;
        private string username;
        private ListBox userListBox;
        private RichTextBox chatBox;
        private TextBox messageBox;
        private Button sendButton;
        private Button dmButton;
        private Label statusLabel;
        /// <summary>
        /// A color is assigned the first time a name appears in a user list. It is kept after that
        /// user leaves, so a returning name keeps its color.
        /// </summary>
        private Dictionary<string, Color> userColors = new Dictionary<string, Color>();

        public Form1()
        {
            InitializeControls();
            // The server prompt and the login dialog run from Load, once the window is being
            // shown, rather than during construction.
            this.Load += Form1_Load;
        }

        private void InitializeControls()
        {
            this.Text = "|S0012 Instant Messenger|";
            this.Size = new Size(700, 500);
            this.BackColor = Color.FromArgb(236, 233, 216);
            this.StartPosition = FormStartPosition.CenterScreen;
            // The layout uses fixed pixel positions, so the border is fixed and the maximize box
            // is disabled to keep the window at this size.
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            Panel headerPanel = new Panel();
            headerPanel.Location = new Point(0, 0);
            headerPanel.Size = new Size(700, 50);
            headerPanel.BackColor = Color.FromArgb(0, 84, 166);

            Label titleLabel = new Label();
            titleLabel.Text = "S0012 IRC";
            titleLabel.Font = new Font("Arial", 16, FontStyle.Bold);
            titleLabel.ForeColor = Color.White;
            titleLabel.Location = new Point(200, 12);
            titleLabel.AutoSize = true;
            headerPanel.Controls.Add(titleLabel);
            this.Controls.Add(headerPanel);

            statusLabel = new Label();
            statusLabel.Location = new Point(10, 55);
            statusLabel.Size = new Size(680, 20);
            statusLabel.Font = new Font("Tahoma", 8);
            statusLabel.ForeColor = Color.FromArgb(0, 100, 0);
            statusLabel.Text = "Not connected";
            this.Controls.Add(statusLabel);

            Label userLabel = new Label();
            userLabel.Text = "Online Users";
            userLabel.Font = new Font("Tahoma", 9, FontStyle.Bold);
            userLabel.Location = new Point(10, 80);
            userLabel.Size = new Size(150, 20);
            this.Controls.Add(userLabel);

            userListBox = new ListBox();
            userListBox.Location = new Point(10, 105);
            userListBox.Size = new Size(150, 290);
            userListBox.Font = new Font("Tahoma", 9);
            userListBox.BackColor = Color.White;
            userListBox.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(userListBox);

            dmButton = new Button();
            dmButton.Text = "Send DM";
            dmButton.Location = new Point(10, 400);
            dmButton.Size = new Size(150, 30);
            dmButton.Font = new Font("Tahoma", 8, FontStyle.Bold);
            dmButton.BackColor = Color.FromArgb(255, 200, 100);
            dmButton.FlatStyle = FlatStyle.Popup;
            dmButton.Click += DmButton_Click;
            this.Controls.Add(dmButton);

            Label chatLabel = new Label();
            chatLabel.Text = "Chat Room";
            chatLabel.Font = new Font("Tahoma", 9, FontStyle.Bold);
            chatLabel.Location = new Point(170, 80);
            chatLabel.Size = new Size(150, 20);
            this.Controls.Add(chatLabel);

            chatBox = new RichTextBox();
            chatBox.Location = new Point(170, 105);
            chatBox.Size = new Size(510, 290);
            chatBox.Font = new Font("Courier New", 9);
            chatBox.BackColor = Color.White;
            chatBox.ReadOnly = true;
            chatBox.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(chatBox);

            messageBox = new TextBox();
            messageBox.Location = new Point(170, 400);
            messageBox.Size = new Size(420, 30);
            messageBox.Font = new Font("Tahoma", 10);
            messageBox.KeyPress += MessageBox_KeyPress;
            this.Controls.Add(messageBox);

            sendButton = new Button();
            sendButton.Text = "Send";
            sendButton.Location = new Point(595, 400);
            sendButton.Size = new Size(85, 30);
            sendButton.Font = new Font("Tahoma", 9, FontStyle.Bold);
            sendButton.BackColor = Color.FromArgb(100, 200, 255);
            sendButton.FlatStyle = FlatStyle.Popup;
            sendButton.Click += SendButton_Click;
            this.Controls.Add(sendButton);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show(
                "Do you want to start a local server?\n\nClick YES if you're the first person running this.\nClick NO if someone else is already running the server.",
                "Start Server?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );

            if (result == DialogResult.Yes)
            {
                // The listener runs inside this process. This client then connects to it like any
                // other peer, which suits the default address 127.0.0.1.
                ChatServer.Start();
                MessageBox.Show("Server started! Others can connect to your IP address.", "Server Running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            using (Form loginForm = new Form())
            {
                loginForm.Text = "Connect to Chat";
                loginForm.Size = new Size(350, 200);
                loginForm.StartPosition = FormStartPosition.CenterParent;
                loginForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                loginForm.MaximizeBox = false;
                loginForm.MinimizeBox = false;
                loginForm.BackColor = Color.FromArgb(236, 233, 216);

                Label userLabel = new Label() { Text = "Username:", Location = new Point(20, 20), AutoSize = true, Font = new Font("Tahoma", 9) };
                TextBox userBox = new TextBox() { Location = new Point(20, 45), Size = new Size(290, 25), Font = new Font("Tahoma", 10) };
                Label serverLabel = new Label() { Text = "Server IP:", Location = new Point(20, 75), AutoSize = true, Font = new Font("Tahoma", 9) };
                TextBox serverBox = new TextBox() { Location = new Point(20, 100), Size = new Size(290, 25), Text = "127.0.0.1", Font = new Font("Tahoma", 10) };
                
                Button connectBtn = new Button() 
                { 
                    Text = "Connect", 
                    Location = new Point(115, 135), 
                    Size = new Size(100, 30), 
                    BackColor = Color.FromArgb(100, 200, 255), 
                    FlatStyle = FlatStyle.Popup, 
                    Font = new Font("Tahoma", 9, FontStyle.Bold) 
                };
                
                connectBtn.Click += (s, ev) =>
                {
                    // Only a blank name is rejected here. Names the server refuses (those
                    // containing ':' or ',', or "SERVER") come back as "USERNAME_TAKEN".
                    if (!string.IsNullOrWhiteSpace(userBox.Text))
                    {
                        username = userBox.Text.Trim();
                        ConnectToServer(serverBox.Text);
                        loginForm.DialogResult = DialogResult.OK;
                        loginForm.Close();
                    }
                    else
                    {
                        MessageBox.Show("Please enter a username!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                
                loginForm.Controls.Add(userLabel);
                loginForm.Controls.Add(userBox);
                loginForm.Controls.Add(serverLabel);
                loginForm.Controls.Add(serverBox);
                loginForm.Controls.Add(connectBtn);

                // Closing the login dialog without connecting ends the application.
                if (loginForm.ShowDialog() != DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        private void ConnectToServer(string serverIP)
        {
            try
            {
                // The connection is made synchronously on the UI thread, so the dialog stays
                // unresponsive until it succeeds or fails.
                client = new TcpClient(serverIP, 8888);
                stream = client.GetStream();
                
                // The server treats the first framed message as the username, so this write must
                // come before any chat text.
                ChatServer.WriteMessage(stream, username);
                
                // Wait for server response
                IEnumerator<string> messages = ChatServer.ReadMessages(stream).GetEnumerator();
                // The enumerator is kept and later given to the receive thread, so any message
                // that arrived together with the reply stays buffered. A server that closes before
                // replying produces an IOException, which the catch below reports.
                string response = messages.MoveNext() ? messages.Current : throw new IOException("The server closed the connection.");
                
                // Only this reply means rejection; "OK" or any other text is treated as
                // acceptance.
                if (response == "USERNAME_TAKEN")
                {
                    MessageBox.Show("Username already taken!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }
                
                statusLabel.Text = "Connected as " + username;
                statusLabel.ForeColor = Color.FromArgb(0, 120, 0);

                // Reading continues on a background thread so the UI thread stays free.
                // ProcessMessage must therefore reach every control through Invoke.
                receiveThread = new Thread(() => ReceiveMessages(messages));
                receiveThread.IsBackground = true;
                receiveThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Connection failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        private void ReceiveMessages(IEnumerator<string> messages)
        {
            try
            {
                // The loop ends when the server closes the stream (MoveNext returns false) or when
                // a read throws. In either case the status is reset below.
                while (messages.MoveNext())
                {
                    ProcessMessage(messages.Current);
                }
            }
            catch { }
            try
            {
                // Invoke can throw if the window is already gone while the app shuts down, so that
                // failure is swallowed.
                this.Invoke(new MethodInvoker(() => statusLabel.Text = "Not connected"));
            }
            catch { }
        }

        private void ProcessMessage(string message)
        {
            // "DMSENT:..." does not start with "DM:" because its third character differs, so the
            // order of these checks does not matter. Replies with any other prefix are ignored.
            if (message.StartsWith("USERS:"))
            {
                // An empty list arrives as "USERS:", which splits into one empty string; the check
                // below skips it.
                string[] users = message.Substring(6).Split(',');
                this.Invoke(new MethodInvoker(() =>
                {
                    userListBox.Items.Clear();
                    foreach (string user in users)
                    {
                        if (!string.IsNullOrEmpty(user))
                        {
                            userListBox.Items.Add(user);
                            if (!userColors.ContainsKey(user))
                            {
                                userColors[user] = GetColorFromUsername(user);
                            }
                        }
                    }
                }));
            }
            else if (message.StartsWith("MSG:"))
            {
                // Splitting at the first colon works because sender names cannot contain ':',
                // while the text keeps any colons it has.
                string[] parts = message.Substring(4).Split(new[] { ':' }, 2);
                if (parts.Length == 2)
                {
                    AddChatMessage(parts[0], parts[1], false);
                }
            }
            else if (message.StartsWith("DM:"))
            {
                string[] parts = message.Substring(3).Split(new[] { ':' }, 2);
                if (parts.Length == 2)
                {
                    AddChatMessage(parts[0], parts[1], true);
                }
            }
            else if (message.StartsWith("DMSENT:"))
            {
                string[] parts = message.Substring(7).Split(new[] { ':' }, 2);
                if (parts.Length == 2)
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        // SelectionColor and SelectionFont set before AppendText give the appended
                        // text that style.
                        chatBox.SelectionColor = Color.Purple;
                        chatBox.SelectionFont = new Font(chatBox.Font, FontStyle.Italic);
                        chatBox.AppendText("[DM to " + parts[0] + "] " + parts[1] + "\n");
                        chatBox.ScrollToCaret();
                    }));
                }
            }
            else if (message.StartsWith("SYSTEM:"))
            {
                string systemMsg = message.Substring(7);
                this.Invoke(new MethodInvoker(() =>
                {
                    chatBox.SelectionColor = Color.Red;
                    chatBox.SelectionFont = new Font(chatBox.Font, FontStyle.Bold);
                    chatBox.AppendText("[SYSTEM] " + systemMsg + "\n");
                    chatBox.ScrollToCaret();
                }));
            }
        }

        private void AddChatMessage(string sender, string message, bool isDM)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // A sender missing from the color map, such as the "SERVER" notices, is printed in
                // black.
                Color userColor = userColors.ContainsKey(sender) ? userColors[sender] : Color.Black;
                
                if (isDM)
                {
                    chatBox.SelectionColor = Color.Purple;
                    chatBox.SelectionFont = new Font(chatBox.Font, FontStyle.Bold);
                    chatBox.AppendText("[DM] ");
                }
                
                chatBox.SelectionColor = userColor;
                chatBox.SelectionFont = new Font(chatBox.Font, FontStyle.Bold);
                chatBox.AppendText(sender + ": ");
                chatBox.SelectionColor = Color.Black;
                chatBox.SelectionFont = new Font(chatBox.Font, FontStyle.Regular);
                chatBox.AppendText(message + "\n");
                chatBox.ScrollToCaret();
            }));
        }

        private Color GetColorFromUsername(string username)
        {
            int hash = username.GetHashCode();
            Color[] colors = new Color[]
            {
                Color.FromArgb(255, 0, 128), Color.FromArgb(0, 128, 255), Color.FromArgb(255, 128, 0),
                Color.FromArgb(128, 0, 255), Color.FromArgb(0, 200, 0), Color.FromArgb(255, 0, 0),
                Color.FromArgb(0, 150, 150), Color.FromArgb(200, 0, 200)
            };
            // Example: a hash of -13 gives Math.Abs 13, and 13 % 8 = 5, which selects the red
            // entry.
            return colors[Math.Abs(hash) % colors.Length];
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            SendMessage();
        }

        private void MessageBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                SendMessage();
                // Marking the key as handled stops the TextBox from processing Enter itself.
                e.Handled = true;
            }
        }

        private void SendMessage()
        {
            // Blank input is not sent. Other text goes out untrimmed, and the server applies its
            // filter.
            if (!string.IsNullOrWhiteSpace(messageBox.Text))
            {
                try
                {
                    // The text is cleared only after a successful write. On an IOException it
                    // stays in the box.
                    ChatServer.WriteMessage(stream, messageBox.Text);
                    messageBox.Clear();
                }
                catch (IOException)
                {
                    statusLabel.Text = "Not connected";
                }
            }
        }

        private void DmButton_Click(object sender, EventArgs e)
        {
            if (userListBox.SelectedItem != null)
            {
                string recipient = userListBox.SelectedItem.ToString();
                // Self-DMs are stopped here; the server itself would deliver them.
                if (recipient == username)
                {
                    MessageBox.Show("You can't DM yourself!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                using (Form dmForm = new Form())
                {
                    dmForm.Text = "Send DM to " + recipient;
                    dmForm.Size = new Size(400, 180);
                    dmForm.StartPosition = FormStartPosition.CenterParent;
                    dmForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dmForm.BackColor = Color.FromArgb(236, 233, 216);

                    Label msgLabel = new Label() { Text = "Message:", Location = new Point(20, 20), AutoSize = true };
                    TextBox msgBox = new TextBox() { Location = new Point(20, 45), Size = new Size(340, 50), Multiline = true };
                    Button sendBtn = new Button() { Text = "Send DM", Location = new Point(140, 105), Size = new Size(100, 30), BackColor = Color.FromArgb(255, 200, 100), FlatStyle = FlatStyle.Popup };
                    sendBtn.Click += (s, ev) =>
                    {
                        if (!string.IsNullOrWhiteSpace(msgBox.Text))
                        {
                            // The recipient name comes from the server's list, which holds no ':',
                            // so the server's two-part split keeps any colons or line breaks in
                            // the text.
                            string dmMsg = "DM:" + recipient + ":" + msgBox.Text;
                            try
                            {
                                ChatServer.WriteMessage(stream, dmMsg);
                                // The dialog closes only after a successful write. On failure it
                                // stays open with the text intact.
                                dmForm.Close();
                            }
                            catch (IOException)
                            {
                                statusLabel.Text = "Not connected";
                            }
                        }
                    };
                    dmForm.Controls.Add(msgLabel);
                    dmForm.Controls.Add(msgBox);
                    dmForm.Controls.Add(sendBtn);
                    dmForm.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show("Please select a user from the list!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (client != null)
            {
                // Closing the connection ends the receive thread's read, and the server then
                // removes this user and announces the departure.
                client.Close();
            }
            base.OnFormClosing(e);
        }
    }
}
