using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VeldaTor
{
    /// <summary>
    /// Contains a history of flight data for rewind and replay functionality.
    /// </summary>
    public class FlightHistory
    {
        public int Capacity { get; private set; }
        public int Count { get { return FlightLoop.Count; } }
        public ApproachData CurrentApproach { get; private set; }

        private List<FlightData> FlightLoop;
        private int Position;
        private bool WritingData;
        private bool Clearing;

        private List<int> ApproachTimes;
        private List<ApproachData> Approaches;

        /// <summary>
        /// Initializes the class with the given frequency and duration in minutes.
        /// </summary>
        public FlightHistory(int frequency, int durationMinutes)
        {
            // One frame per cycle, so 10 Hz for 5 minutes gives 3000 frames.
            Capacity = 60 * durationMinutes * frequency;
            FlightLoop = new List<FlightData>(Capacity);

            ApproachTimes = new List<int>();
            Approaches = new List<ApproachData>();
        }

        /// <summary>
        /// Add a frame of data to the cache.
        /// </summary>
        public void AddFrame(FlightData data)
        {
            if (!Clearing)
            {
                WritingData = true;

                // The loop grows by Add until it is full. After that, Position overwrites the
                // oldest slot.
                if(Count < Capacity)
                {
                    FlightLoop.Add(data);
                }
                else
                {
                    FlightLoop[Position] = data;
                }

                // Position always points at the slot the next frame will take.
                Position++;

                if (Capacity <= Position)
                {
                    Position = 0;
                }

                // An approach mark on the slot about to be overwritten is dropped. Both lists are
                // removed together so they stay index-aligned.
                var index = ApproachTimes.IndexOf(Position);
                if (0 <= index)
                {
                    ApproachTimes.RemoveAt(index);
                    Approaches.RemoveAt(index);
                }

                WritingData = false;
            }
        }

        /// <summary>
        /// Add approach data at the given time.
        /// </summary>
        public void UpdateApproach(ApproachData data)
        {
            // Waits out any write or clear in progress. The mark goes on the slot the next frame
            // will occupy.
            while (Clearing || WritingData) { Thread.Sleep(10); }

            ApproachTimes.Add(Position);
            Approaches.Add(data);
        }

        /// <summary>
        /// Get data at the given number of frames ago.
        /// </summary>
        public FlightData GetFrameAtTime(int cyclesAgo)
        {
            // cyclesAgo is zero or negative, and 0 is the newest frame. With Position 5, 0 reads
            // slot 4 and -2 reads slot 2. It throws when this reaches past Count.
            cyclesAgo--;

            if(Count < -cyclesAgo)
            {
                throw new ArgumentOutOfRangeException();
            }

            int position = Position + cyclesAgo;
            if (position < 0) { position += Capacity; }

            // Only an exact slot match changes CurrentApproach. Otherwise the previous value
            // stays.
            var index = ApproachTimes.IndexOf(position);
            if (0 <= index)
            {
                CurrentApproach = Approaches[index];
            }

            return FlightLoop[position];
        }

        /// <summary>
        /// Finds the appropriate approach data for the given number of cycles ago.
        /// </summary>
        public void SetApproachForTime(int cyclesAgo)
        {
            cyclesAgo--;

            if(Count < -cyclesAgo)
            {
                throw new ArgumentOutOfRangeException();
            }

            for (int i = 0; i < ApproachTimes.Count; i++)
            {
                int time = ApproachTimes[i];
                // Marks ahead of Position were written on the previous lap, so they are shifted
                // back by Capacity.
                if (time > Position) { time -= Capacity; }

                if (time > Position + cyclesAgo) { break; }

                CurrentApproach = Approaches[i];
            }
        }

        /// <summary>
        /// Clears the flight loop for use after pausing.
        /// </summary>
        public void Clear()
        {
            // Setting Clearing first makes AddFrame drop frames, then the code waits for any write
            // already under way.
            Clearing = true;

            while(WritingData) { Thread.Sleep(10); }

            Position = 0;
            FlightLoop.Clear();

            // The latest approach (null if there is none) survives the clear, re-marked at slot 0.
            CurrentApproach = Approaches.LastOrDefault();

            ApproachTimes.Clear();
            Approaches.Clear();
            ApproachTimes.Add(0);
            Approaches.Add(CurrentApproach);

            Clearing = false;
        }

        /// <summary>
        /// Gets the most recent flight data from the cache.
        /// </summary>
        public FlightData GetLastFrame()
        {
            CurrentApproach = Approaches.LastOrDefault();

            int position = Position - 1;
            if(position < 0) { position += Capacity; }

            // Returns null when no frame has been written since construction or the last Clear.
            if(FlightLoop.Count > position)
            {
                return FlightLoop[position];
            }
            else
            {
                return null;
            }
        }
    }
}
