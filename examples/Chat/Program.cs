/*
 * Runs a console chat peer. A second thread creates the client, wires up its message, download and
 * info handlers, joins the default group and then runs the game loop, which also serves that
 * thread's Dispatcher. Main waits until that setup is done. It then reads console lines and turns
 * each one into a client call posted to the game thread through OnGameThread, so the client's
 * methods run on the thread that created it. End of input exits the game loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using CyviTia.Phone.Net;
using Microsoft.Xna.Framework;

namespace Chat
{
    /// <summary>
    /// Chat peer: does the host game's part, runs the client on a game thread of its own and posts
    /// the typed commands to that thread.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Both are set on the game thread before started is signalled, and Main reads them only
        /// after WaitOne, so they are assigned by the time any command is posted.
        /// </summary>
        private static MulticastClient client;
        private static Dispatcher dispatcher;

        public static void Main(string[] args)
        {
            Game game = new Game();
            ManualResetEvent started = new ManualResetEvent(false);
            new Thread(delegate()
            {
                // Captured here so OnGameThread can queue work onto this thread; Game.Run serves
                // this Dispatcher between component updates.
                dispatcher = Dispatcher.CurrentDispatcher;
                client = new MulticastClient(game);
                // The first command-line argument, when given, becomes the name other members see.
                if (args.Length > 0)
                    client.ClientName = args[0];
                client.Messages.CollectionChanged += (sender, e) =>
                {
                    // Prints each message added to the collection as "sender: text".
                    foreach (Message message in e.NewItems)
                        Console.WriteLine("{0}: {1}", message.Sender, message.Text);
                };
                client.DownloadCreated += OnDownloadCreated;
                // ProcessInfo is given incoming packets so this peer can answer info requests and
                // print the answers.
                client.AddPacketProcessor(ProcessInfo);
                client.JoinGroup(MulticastClient.GROUP_ADDRESS, MulticastClient.GROUP_PORT);
                started.Set();
                // Blocks this thread until game.Exit ends the loop.
                game.Run();
            }).Start();
            started.WaitOne();

            string line;
            // ReadLine returns null at end of input, which ends the loop and then the game.
            while ((line = Console.ReadLine()) != null)
            {
                // Declared inside the loop so each posted lambda captures its own line. The
                // lambdas run later on the game thread, and capturing line itself would let them
                // see a later line.
                string text = line;
                if (text == "/leave")
                    OnGameThread(client.LeaveGroup);
                else if (text == "/join")
                    OnGameThread(() => client.JoinGroup(MulticastClient.GROUP_ADDRESS, MulticastClient.GROUP_PORT));
                else if (text.StartsWith("/send "))
                    OnGameThread(() =>
                    {
                        // Substring(6) drops the six characters of "/send ". For example, "/send
                        // docs/a.txt" opens docs/a.txt relative to the working directory and
                        // uploads it under the name "docs/a.txt".
                        using (FileStream stream = File.OpenRead(text.Substring(6)))
                            client.UploadFile(stream, text.Substring(6));
                    });
                else if (text == "/ping")
                    OnGameThread(() =>
                    {
                        Console.WriteLine("ping test running, figures go to {0}", Path.GetFullPath("pingtest.log"));
                        client.PingTest();
                    });
                else if (text.StartsWith("/info "))
                    OnGameThread(() => client.SendInfoRequest(text.Substring(6)));
                else
                    OnGameThread(() => client.SendMessage(text));
            }
            // Ends the dispatcher frame in Game.Run so the game thread can finish. That thread is
            // not a background thread, so the process waits for it.
            game.Exit();
        }

        private static void OnGameThread(Action action)
        {
            // BeginInvoke queues the action and returns at once, so the console loop keeps reading
            // while the action waits its turn.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // An exception, such as a /send naming a missing file, is printed here instead
                    // of leaving the queued operation.
                    Console.WriteLine("error: {0}", ex.Message);
                }
            });
        }

        /// <summary>
        /// Called for each announced download; it hooks printing of progress and, on success,
        /// saving of the content.
        /// </summary>
        private static void OnDownloadCreated(Download download, GroupMember member)
        {
            Console.WriteLine("{0} sends {1}", member.Name, download.FileName);
            download.ProgressChanged += (transfer, actual, of) =>
                Console.WriteLine("{0}: {1} of {2} bytes", transfer.FileName, actual, of);
            download.OpertionFinished += (transfer, success) =>
            {
                if (success)
                {
                    // Path.GetFileName keeps only the last part of the sender's name, so
                    // "docs/a.txt" is written as a.txt in the working directory, replacing any
                    // file of that name.
                    File.WriteAllBytes(Path.GetFileName(transfer.FileName), transfer.Content);
                    Console.WriteLine("saved {0}", Path.GetFullPath(Path.GetFileName(transfer.FileName)));
                }
                else
                    Console.WriteLine("download of {0} failed", transfer.FileName);
            };
        }

        /// <summary>
        /// Answers other members' info requests with the local date and time, and prints their answers.
        /// </summary>
        private static bool ProcessInfo(IMulticastPacket packet)
        {
            // Packets this client sent itself are left alone.
            if (packet.SenderID == client.MyID)
                return false;

            if (packet.Type == PacketType.InfoRequest)
            {
                // The request text is read from just after the header for ContentSize bytes, and
                // it is sent back together with the local date and time as the answer.
                client.SendInfoResponse(packet.GetText(RawPacket.HeaderLength, packet.ContentSize), DateTime.Now.ToString());
                return true;
            }

            if (packet.Type == PacketType.InfoResponse)
            {
                InfoResponsePacket response = new InfoResponsePacket(packet.Data);
                Console.WriteLine("{0}: {1} = {2}", client.GetSender(packet).Name, response.Request, response.Response);
                return true;
            }

            return false;
        }
    }
}
