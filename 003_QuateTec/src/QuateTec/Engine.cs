/*
 * Models an engine's id, boot count and clock. Time is derived as whole seconds elapsed since a
 * stored StartTime, and setting Time moves StartTime back by that many seconds. Reading Time or
 * Boots first calls UpdateBoots, which increments the boot count and restarts the clock once the
 * elapsed seconds reach Int32.MaxValue.
 */
using System;
using System.Security.Cryptography;

namespace QuateTec
{
    [Serializable]
    public class Engine
    {
        public Engine()
            : this(new byte[0], 1, 0)
        {

        }

        int m_Boots = 1;

        public Engine(byte[] id, int boots, int time)
        {
            this.Id = id;
            this.Boots = boots;
            this.Time = time;
        }

        public DateTime StartTime { get; set; }

        void UpdateBoots()
        {
            DateTime now = DateTime.Now;
            TimeSpan diff = now.Subtract(StartTime);

            if (diff.TotalSeconds >= Int32.MaxValue)
            {
                this.m_Boots++;
                this.StartTime = DateTime.Now;
            }
        }

        public int Time
        {
            get
            {
                UpdateBoots();
                DateTime now = DateTime.Now;
                TimeSpan diff = now.Subtract(StartTime);

                return (int)diff.TotalSeconds;
            }

            // Setting Time to 30 puts StartTime 30 seconds before now, so an immediate read
            // returns 30.
            set { StartTime = DateTime.Now.Subtract(new TimeSpan(0, 0, value)); }
        }

        public int Boots
        {
            get { UpdateBoots(); return this.m_Boots; }
            set { this.m_Boots = value; }
        }

        public byte[] Id;

        public override string ToString()
        {
            return Security.ToHexString(Id);
        }

        public Engine Clone()
        {
            // Boots and Time are read through their getters, so any pending boot rollover is
            // applied before they are copied.
            return new Engine((byte[])Id.Clone(), this.Boots, this.Time);
        }

    }
}
