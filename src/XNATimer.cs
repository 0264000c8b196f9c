/*
 * Fires Tick from the game loop. Each Update checks the enabled flag and whether at least Interval
 * has passed since the last firing. LastFire starts at DateTime.MinValue, so the first Update
 * after Start fires immediately. How precise the timer is depends on the game's update rate. Stop
 * only disables it, and the component stays registered.
 */
#define XBOX360
#define TRACE

namespace CyviTia.Phone.Net
{
    using System;

    using Microsoft.Xna.Framework;
    using System.Linq;

    public class XNATimer : GameComponent
    {
        public bool IsEnabled { get; set; }
        public event EventHandler Tick;
        public TimeSpan Interval { get; set; }
        public DateTime LastFire { get; private set; }

        public XNATimer(Game game)
            : base(game)
        {
            game.Components.Add(this);
        }

        public void Start()
        {
            IsEnabled = true;
            // The constructor already registered the component. This check only re-adds it if it
            // was removed from the game later.
            if (!Game.Components.Contains(this))
                Game.Components.Add(this);
        }

        public void Stop()
        {
            IsEnabled = false;
        }

        public override void  Update(GameTime gameTime)
        {
            Fire();
        }

        protected void Fire()
        {
            if (IsEnabled && Tick != null)
                if (DateTime.Now - LastFire >= Interval)
                {
                    LastFire = DateTime.Now;
                    Tick(this, EventArgs.Empty);
                }
        }
    }
}
