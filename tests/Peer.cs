/*
 * Gives each test peer its own thread, which creates a MulticastClient and runs the game loop, so
 * the client is used as a game uses it. Do posts work to that thread's Dispatcher and waits for
 * it. Join and WaitFor poll until asynchronous effects show up. Dispose leaves the group before
 * stopping the loop. Every wait gives up after Patience and fails the test.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    /// <summary>
    /// A client on a game thread of its own, as a game runs it.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);
        private readonly Game game = new Game();
        private readonly Thread thread;
        private Dispatcher dispatcher;

        public Peer(string name)
        {
            // Signalled once dispatcher and Client are set, so the constructor does not return
            // before Do can use them.
            ManualResetEvent started = new ManualResetEvent(false);
            thread = new Thread(delegate()
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                Client = new MulticastClient(game) { ClientName = name };
                started.Set();
                game.Run();
            });
            // A background thread, so a loop left running does not keep the test process alive.
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne();
        }

        public MulticastClient Client { get; private set; }

        /// <summary>
        /// Runs the action on the game thread and waits for it.
        /// </summary>
        public void Do(Action action)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The exception is kept and rethrown on the test thread, because one thrown on
                    // the game thread would not fail the test.
                    error = ex;
                }
                done.Set();
            });
            // Fails instead of hanging when the game thread never runs the action.
            Assert.True(done.WaitOne(Patience), "the game thread did not run the action");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void Join(string group, ushort port)
        {
            Do(() => Client.JoinGroup(group, port));
            // Joining completes asynchronously, so InClub is polled until it turns true.
            WaitFor(() => Client.InClub);
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Checks every 50 ms and fails with "timed out" once Patience has passed.
            while (!condition())
            {
                Assert.True(watch.Elapsed < Patience, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Leaving runs while the loop still serves the dispatcher. Exit comes after it, since
            // Do would time out once the loop had stopped.
            Do(Client.LeaveGroup);
            game.Exit();
        }
    }
}
