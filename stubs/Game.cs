// Stand-in for the XNA host engine (Microsoft.Xna.Framework), not the engine itself: only what the
// library calls. Game.Run is a plain game loop on the calling thread that updates the components
// about 60 times a second and serves that thread's Dispatcher, as the phone's UI thread does.
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Microsoft.Xna.Framework
{
    public class Game
    {
        private DispatcherFrame frame;

        public Game()
        {
            Components = new GameComponentCollection();
        }

        public GameComponentCollection Components { get; private set; }

        /// <summary>
        /// Runs the game loop on the calling thread until Exit is called.
        /// </summary>
        public void Run()
        {
            GameTime time = new GameTime();
            frame = new DispatcherFrame();
            DispatcherTimer loop = new DispatcherTimer();
            loop.Interval = TimeSpan.FromMilliseconds(1000.0 / 60);
            loop.Tick += delegate
            {
                foreach (GameComponent component in Components.ToArray())
                    component.Update(time);
            };
            loop.Start();
            Dispatcher.PushFrame(frame);
            loop.Stop();
        }

        public void Exit()
        {
            if (frame != null)
                frame.Continue = false;
        }
    }

    /// <summary>
    /// Components may be added from any thread while the loop runs.
    /// </summary>
    public class GameComponentCollection
    {
        private List<GameComponent> components = new List<GameComponent>();

        public void Add(GameComponent component)
        {
            lock (components)
                components.Add(component);
        }

        public bool Contains(GameComponent component)
        {
            lock (components)
                return components.Contains(component);
        }

        internal GameComponent[] ToArray()
        {
            lock (components)
                return components.ToArray();
        }
    }

    public class GameComponent
    {
        public GameComponent(Game game)
        {
            Game = game;
        }

        public Game Game { get; private set; }

        public virtual void Update(GameTime gameTime)
        {
        }
    }

    public class GameTime
    {
    }
}
