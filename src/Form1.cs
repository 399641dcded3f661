/*
 * Builds the chat window: a read-only chat box above a bar holding the input box, Send and
 * Connect. Send copies the typed text into Irc.cmd, and Connect clears Irc.cmd and then runs
 * Irc.Connect on a background thread. A half-second timer shows Irc.ConStatus in the title. Other
 * threads write to the shared chat box through ChatAppend and ErrorLog.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Soldefen
{
    public class Form1 : Form
    {
        /// <summary>
        /// Static so the static helpers can reach it without an instance. Only the constructor
        /// assigns it, so a Form1 must exist before any text is appended.
        /// </summary>
        internal static TextBox Chat;
        internal readonly TextBox input = new TextBox { Dock = DockStyle.Fill };
        internal readonly Button connect = new Button { Text = "Connect", Dock = DockStyle.Right };

        public Form1()
        {
            Chat = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            Button send = new Button { Text = "Send", Dock = DockStyle.Right };
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 24 };
            bar.Controls.AddRange(new Control[] { input, send, connect });
            Controls.AddRange(new Control[] { Chat, bar });
            // Pressing Enter in the form clicks Send.
            AcceptButton = send;
            Size = new System.Drawing.Size(640, 420);
            Text = "Soldefen - Disconnected";

            send.Click += (s, e) => { Irc.cmd = input.Text; input.Clear(); input.Focus(); };
            connect.Click += (s, e) => { Irc.cmd = ""; new Thread(Irc.Connect) { IsBackground = true }.Start(); };
            System.Windows.Forms.Timer status = new System.Windows.Forms.Timer { Interval = 500, Enabled = true };
            status.Tick += (s, e) => Text = "Soldefen - " + (Irc.ConStatus ? "Connected" : "Disconnected");
        }

        /// <summary>
        /// Appends a line to the chat box; callable from any thread.
        /// </summary>
        public static void ChatAppend(string line)
        {
            // On a non-UI thread this posts the same call to the UI thread and returns without
            // waiting. There the second branch runs.
            if (Chat.InvokeRequired) Chat.BeginInvoke(new Action<string>(ChatAppend), line);
            else Chat.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Shows the error in the chat box and appends it to ErrorLog.txt.
        /// </summary>
        public static void ErrorLog(string msg)
        {
            ChatAppend(msg);
            // The relative path resolves against the process working directory. DateTime.Now is
            // formatted by the current culture.
            File.AppendAllText("ErrorLog.txt", DateTime.Now + " " + msg + Environment.NewLine);
        }
    }
}
