/*
 * Integration tests that start Form1 on its own STA thread and click its buttons through Invoke.
 * Raw TCP peers joined to #game act as other users. Each test checks the chat box, what peers
 * receive, and the log or settings files. Window is static, so every test shares one window and
 * one Irc state, and Dispose types "quit" after each test. The tests assume ./xml/Master.xml holds
 * IRC_Server localhost and IRC_Channel #game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Soldefen.Tests
{
    // Runs the window as Program does and drives it against ngircd on localhost:6667.
    public class IrcTests : IDisposable
    {
        const string Master = "./xml/Master.xml";
        /// <summary>
        /// Computed once at class load, so it names the log file of the day the run started.
        /// </summary>
        static readonly string Today = "./logs/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
        /// <summary>
        /// The static initializer runs Open once for the whole class.
        /// </summary>
        static readonly Form1 Window = Open();
        /// <summary>
        /// Collected so Dispose can close every peer socket a test opened.
        /// </summary>
        static readonly List<TcpClient> Peers = new List<TcpClient>();

        static Form1 Open()
        {
            Form1 form = null;
            ManualResetEventSlim shown = new ManualResetEventSlim();
            // The form is created on the thread that runs its message loop, so Invoke from test
            // threads marshals onto it. Shown is set only after form has been assigned.
            Thread ui = new Thread(() => { form = new Form1(); form.Shown += (s, e) => shown.Set(); Application.Run(form); }) { IsBackground = true };
            // The apartment state must be set before Start, or it has no effect.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            shown.Wait();
            return form;
        }

        /// <summary>
        /// Invoke blocks until the action has finished on the UI thread.
        /// </summary>
        static void OnWindow(Action action) { Window.Invoke(action); }

        static string Shown() { return (string)Window.Invoke(new Func<string>(() => Form1.Chat.Text)); }

        static void Eventually(Func<bool> condition)
        {
            // Polls every 100 ms and fails after 100 unmet checks, about ten seconds.
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 100, "timed out");
                Thread.Sleep(100);
            }
        }

        static void WaitShown(string text) { Eventually(() => Shown().Contains(text)); }

        /// <summary>
        /// Clicks AcceptButton, which is Send, exactly as pressing Enter would.
        /// </summary>
        static void Type(string text) { OnWindow(() => { Window.input.Text = text; Window.AcceptButton.PerformClick(); }); }

        static void Connect()
        {
            // Clearing first makes WaitShown match only this connection's join line, not one left
            // over from an earlier test.
            OnWindow(() => { Form1.Chat.Clear(); Window.connect.PerformClick(); });
            WaitShown("Soldefen has joined.");
        }

        public void Dispose()
        {
            Type("quit");
            // Waits so the next test starts disconnected.
            Eventually(() => !Irc.ConStatus);
            Peers.ForEach(peer => peer.Close());
            Peers.Clear();
        }

        [Fact]
        public void ConnectJoinsChannelAndQuitLeaves()
        {
            Connect();
            Peer ann = new Peer("ann");
            // 353 is the NAMES reply sent on join, so Soldefen is in the channel before ann.
            Assert.Contains("Soldefen", ann.WaitFor(" 353 "));
            foreach (string line in new[] { "Trying to Establish Connection", "Connecting...", "Client Connected...", "Welcome message received." })
                Assert.Contains(line, Shown());
            Eventually(() => Window.Text == "Soldefen - Connected");
            Type("quit");
            Assert.Contains(" QUIT ", ann.WaitFor("Soldefen!"));
            WaitShown("Disconnected as Requested...");
            WaitShown("*** Disconnected: ");
            Eventually(() => Window.Text == "Soldefen - Disconnected");
        }

        [Fact]
        public void WindowShowsChannelTraffic()
        {
            Connect();
            Peer bob = new Peer("bob");
            // Bold and color control codes plus curly quotes. The assertion below expects plain
            // text with straight quotes in the window.
            bob.Send("PRIVMSG #game :\u0002\u000304,01\u201Cred\u201D\u0003 it\u2019s");
            bob.Send("PRIVMSG #game :\u0001ACTION waves\u0001");
            bob.Send("PART #game");
            bob.Send("JOIN #game");
            bob.Send("NICK bobby");
            // The expected window line shows this text lower-cased.
            bob.Send("NOTICE Soldefen :Hello There");
            bob.Send("QUIT");
            // Quit is sent last, so once it shows, the earlier lines are shown too.
            WaitShown("bobby has Quit the Channel.");
            foreach (string line in new[] { "bob has joined.", " <bob> \"red\" it's", " *bob waves", "bob has Parted the channel #game",
                "User: bob is now known as bobby.", "==NOTICE FROM bobby== hello there" })
                Assert.Contains(line, Shown());
        }

        [Fact]
        public void TypedChatActionAndLongMessageReachChannel()
        {
            Connect();
            Peer bob = new Peer("bob");
            // 366 ends the NAMES list, so bob has fully joined before renaming.
            bob.WaitFor(" 366 ");
            bob.Send("NICK bobby");
            WaitShown("is now known as");
            Type("hello all");
            Assert.EndsWith(" PRIVMSG #game :hello all", bob.WaitFor("PRIVMSG"));
            // The Send handler returns focus to the input box.
            Assert.True((bool)Window.Invoke(new Func<bool>(() => Window.input.Focused)));
            // half is 250 characters. The typed text is half plus half.Trim(), 499 characters. The
            // assertions expect two PRIVMSGs of the same 249 characters each.
            string half = String.Concat(Enumerable.Repeat("word ", 50));
            Type(half + half.Trim());
            Assert.EndsWith(" PRIVMSG #game :" + half.Trim(), bob.WaitFor("PRIVMSG"));
            Assert.EndsWith(" PRIVMSG #game :" + half.Trim(), bob.WaitFor("PRIVMSG"));
            Type("/me waves");
            Assert.EndsWith(" PRIVMSG #game :\u0001ACTION waves\u0001", bob.WaitFor("PRIVMSG"));
            WaitShown(" <Soldefen> hello all");
            // The expected form of Soldefen's own action in the window.
            WaitShown(" *Soldefen> waves");
        }

        [Fact]
        public void LogCommandsSwitchWikiLog()
        {
            // Written to the shared Master.xml and not restored here.
            XmlStore.UpdateXML(Master, "LOG_Format", "wiki");
            Connect();
            Peer bob = new Peer("bob");
            // A unique id lets the assertions find this run's lines in a day log that other runs
            // also append to.
            string id = Guid.NewGuid().ToString("N");
            bob.Send("PRIVMSG #game :!log on");
            Assert.EndsWith(" :(Logging System is now Online.)", bob.WaitFor("PRIVMSG"));
            Assert.Equal("1", XmlStore.GetXML(Master, "LOG_Status"));
            bob.Send("PRIVMSG #game :said " + id);
            bob.Send("PRIVMSG #game :\u0001ACTION nods " + id + "\u0001");
            bob.Send("PRIVMSG #game :!log off");
            Assert.EndsWith(" :(Logging System is now Offline.)", bob.WaitFor("PRIVMSG"));
            bob.Send("PRIVMSG #game :unlogged " + id);
            WaitShown("unlogged " + id);
            string log = File.ReadAllText(Today);
            // The prefix holds no < or *. The speaker is in bold quotes and the action in italic
            // quotes, one line after the other.
            Assert.Matches(@"(?m)^\* [^<*]+ '''<bob>''' said " + id + @"\r?\n\* [^<*]+ ''\*bob nods " + id + "''", log);
            Assert.DoesNotContain("unlogged " + id, log);
        }

        [Fact]
        public void GameLinesSwitchPlainLog()
        {
            XmlStore.UpdateXML(Master, "LOG_Format", "text");
            Connect();
            Peer bob = new Peer("bob");
            string id = Guid.NewGuid().ToString("N");
            bob.Send("PRIVMSG #game :*** The game begins ***");
            Assert.EndsWith(" :(GAME START - Logging System is now Online.)", bob.WaitFor("PRIVMSG"));
            bob.Send("PRIVMSG #game :plain " + id);
            bob.Send("PRIVMSG #game :*** The doors close ***");
            Assert.EndsWith(" :(GAME END - Logging System is now Offline.)", bob.WaitFor("PRIVMSG"));
            // GAME END leaves LOG_Status at "2", and CallFormatting writes only while it is "1".
            Assert.Equal("2", XmlStore.GetXML(Master, "LOG_Status"));
            // In text format the line is logged unchanged.
            Assert.Matches(@"(?m)^[^<*]+ <bob> plain " + id + @"\r?$", File.ReadAllText(Today));
        }

        [Fact]
        public void UnresolvableServerIsReportedAndLogged()
        {
            // Deleted so that the file's contents come only from this test.
            File.Delete("ErrorLog.txt");
            // The .invalid top-level domain never resolves. The finally block restores localhost
            // for later tests.
            XmlStore.UpdateXML(Master, "IRC_Server", "no-such-host.invalid");
            try
            {
                OnWindow(() => Window.connect.PerformClick());
                WaitShown("Connection Error: ");
            }
            finally { XmlStore.UpdateXML(Master, "IRC_Server", "localhost"); }
            // ErrorLog writes to both the window and ErrorLog.txt.
            Assert.Contains("Connection Error: ", File.ReadAllText("ErrorLog.txt"));
        }

        [Fact]
        public void SettingsStoreReadsAndUpdatesCopy()
        {
            // GetTempFileName creates an empty file, which Copy overwrites because overwrite is
            // true.
            string copy = Path.GetTempFileName();
            File.Copy(Master, copy, true);
            XmlStore.UpdateXML(copy, "IRC_Channel", "#other");
            Assert.Equal("#other", XmlStore.GetXML(copy, "IRC_Channel"));
            Assert.Equal("localhost", XmlStore.GetXML(copy, "IRC_Server"));
            // Master still holds #game, so UpdateXML changed only the copy.
            Assert.Equal("#game", XmlStore.GetXML(Master, "IRC_Channel"));
        }

        // A second, plain IRC client in #game.
        class Peer
        {
            readonly StreamReader reader;
            readonly StreamWriter writer;

            public Peer(string nick)
            {
                // With a 10-second receive timeout, a missing line makes ReadLine throw instead of
                // blocking forever.
                TcpClient tcp = new TcpClient("localhost", 6667) { ReceiveTimeout = 10000 };
                Peers.Add(tcp);
                NetworkStream stream = tcp.GetStream();
                reader = new StreamReader(stream);
                writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
                Send("NICK " + nick);
                Send("USER " + nick + " 0 * :" + nick);
                Send("JOIN #game");
            }

            public void Send(string line) { writer.WriteLine(line); }

            public string WaitFor(string part)
            {
                string line;
                // Discards lines until one contains part, returning that whole line.
                while (!(line = reader.ReadLine()).Contains(part)) { }
                return line;
            }
        }
    }
}
