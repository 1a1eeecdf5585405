/*
 * Tracks one ECU's message timing and address claim times, and derives from them whether it is
 * still communicating. Each CurrentMessageTimeStampInMs assignment computes the gap to
 * LastMessageTimeStampInMs, and MessageTimeStampDelta keeps the longest gap and when it happened.
 * IsCommunicating tests that gap and the wall-clock time since CurrentSystemDateTimeTicks against
 * MaxMessageTimeoutLengthInMs. Each read also updates UpdateNeeded by comparing with the previous
 * read. CopyEcu moves identity and timestamp fields between two IEcu instances in a set order.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
    public class Ecu : IEcu
    {
        /// <summary>
        /// Result of the previous IsCommunicating read. It is null until the first read, which only
        /// records a baseline.
        /// </summary>
        private bool? lastIsCommunicating;

        public double MaxMessageTimeoutLengthInMs { get; set; }

        public int VendorTimestampWeight { get; set; }
        
        public uint SourceAddress { get; set; }

        public string ModuleDescription { get; set; }
        
        public uint Channel { get; set; }

        public CanBusName NAME { get; set; }

        public bool IsCommunicating
        {
            get
            {
                // Both tests must pass. For example, with a 1000 ms limit, a 200 ms gap but 1500
                // ms since CurrentSystemDateTimeTicks gives false. The tick difference is in 100
                // ns units before TimeSpan converts it to milliseconds.
                var isCommunicating = this.MessageTimeStampDelta <= this.MaxMessageTimeoutLengthInMs
                    && new TimeSpan(DateTime.Now.Ticks - this.CurrentSystemDateTimeTicks).TotalMilliseconds <= this.MaxMessageTimeoutLengthInMs;

                if (lastIsCommunicating == null)
                {
                    this.lastIsCommunicating = isCommunicating;
                }
                else
                {
                    // UpdateNeeded becomes true only when this read differs from the previous one,
                    // and false otherwise, so any read of IsCommunicating, wherever it happens,
                    // consumes the change.
                    this.UpdateNeeded = this.lastIsCommunicating.Value != isCommunicating;
                    this.lastIsCommunicating = isCommunicating;
                }

                return isCommunicating;
            }
        }

        private bool updateNeeded;

        public bool UpdateNeeded
        {
            get
            {
                // Read only to refresh updateNeeded. Two reads in a row return false the second
                // time unless the state changed in between.
                var current = this.IsCommunicating;

                return this.updateNeeded;
            }

            set
            {
                this.updateNeeded = value;
            }
        }

        public bool ClaimAddressUpdated { get; set; }

        public ulong LastMessageTimeStampInMs { get; set; }

        private ulong currentMessageTimeStampInMs;

        public ulong CurrentMessageTimeStampInMs
        {
            get => this.currentMessageTimeStampInMs;
            set
            {
                // Values not above LastMessageTimeStampInMs are ignored, and no gap is computed
                // while that value is 0. For example, with Last at 1000, setting 1250 gives a
                // delta of 250, while setting 900 changes nothing.
                if(value > this.LastMessageTimeStampInMs)
                {
                    // Stored before the delta so that a new longest gap is stamped with this
                    // message's formatted time.
                    this.currentMessageTimeStampInMs = value;
                    
                    if(this.LastMessageTimeStampInMs > 0)
                    {
                        this.MessageTimeStampDelta = value - this.LastMessageTimeStampInMs;
                    }
                }
            }
        }

        public string CurrentFormattedMessageTimeStamp
        {
            get => TimeStampFormatting.FormatMessageTimeStamp(this.CurrentMessageTimeStampInMs);
        }

        public string LastFormattedMessageTimeStamp
        {
            get => TimeStampFormatting.FormatMessageTimeStamp(this.LastMessageTimeStampInMs);
        }

        private ulong messageTimeStampDelta = 0;

        public ulong MessageTimeStampDelta
        {
            get => this.messageTimeStampDelta;
            private set
            {
                this.messageTimeStampDelta = value;

                // Only a strictly larger gap replaces the longest one, so a tie keeps the earlier
                // timestamp.
                if (this.LongestMessageTimeStampDelta < value)
                {
                    this.LongestMessageTimeStampDelta = value;
                    this.LongestDeltaTimeStamp = this.CurrentFormattedMessageTimeStamp;
                }
            }
        }

        public ulong LongestMessageTimeStampDelta { get; private set; }

        public string LongestDeltaTimeStamp { get; private set; }

        public long CurrentSystemDateTimeTicks { get; set; }

        public ulong ClaimAddressFirstTimestampInMs { get; set; }

        public string ClaimAddressFormattedMessageFirstTimestamp
        {
            get => TimeStampFormatting.FormatMessageTimeStamp(this.ClaimAddressFirstTimestampInMs);
        }

        private ulong claimAddressCurrentTimestampInMs = 0;

        public ulong ClaimAddressCurrentMessageTimestampInMs
        {
            get => this.claimAddressCurrentTimestampInMs;
            set
            {
                this.claimAddressCurrentTimestampInMs = value;
                // For example, a first timestamp of 2000 ms and a current one of 5500 ms give 3.5
                // s. The subtraction is unsigned, so the first timestamp has to be set beforehand
                // and be no larger.
                this.ClaimAddressMessageTimestampDeltaInSeconds = TimeSpan.FromMilliseconds(value - this.ClaimAddressFirstTimestampInMs).TotalSeconds;
            }
        }

        public string ClaimAddressCurrentFormattedMessageTimestamp
        {
            get => TimeStampFormatting.FormatMessageTimeStamp(this.ClaimAddressCurrentMessageTimestampInMs);
        }

        public double ClaimAddressMessageTimestampDeltaInSeconds { get; private set; }

        public void ResetStatistics()
        {
            this.CurrentMessageTimeStampInMs = 0;
            this.LastMessageTimeStampInMs = 0;
            this.MessageTimeStampDelta = 0;
            this.LongestMessageTimeStampDelta = 0;
            // Restarts the wall-clock part of the IsCommunicating test from now.
            this.CurrentSystemDateTimeTicks = DateTime.Now.Ticks;
            this.ClaimAddressUpdated = false;
        }

        public void ClearAddressClaim()
        {
            // Cleared before the current timestamp, so that setter computes its delta from 0 - 0.
            this.ClaimAddressFirstTimestampInMs = 0;
            this.ClaimAddressCurrentMessageTimestampInMs = 0;
            this.ClaimAddressUpdated = true;
        }

        /// <summary>
        /// Only the members assigned here move across; MaxMessageTimeoutLengthInMs,
        /// VendorTimestampWeight, CurrentSystemDateTimeTicks and DetailsShown are not carried over.
        /// </summary>
        public static void CopyEcu(IEcu from, IEcu to)
        {
            to.Channel = from.Channel;
            // First claim time is set before the current one, and the last message time before the
            // current one, because each current setter computes its delta from the other.
            to.ClaimAddressFirstTimestampInMs = from.ClaimAddressFirstTimestampInMs;
            to.ClaimAddressCurrentMessageTimestampInMs = from.ClaimAddressCurrentMessageTimestampInMs;
            to.LastMessageTimeStampInMs = from.LastMessageTimeStampInMs;
            to.CurrentMessageTimeStampInMs = from.CurrentMessageTimeStampInMs;
            to.ModuleDescription = from.ModuleDescription;
            to.SourceAddress = from.SourceAddress;
            // Both ECUs end up sharing the same CanBusName object rather than a copy.
            to.NAME = from.NAME;
            to.ClaimAddressUpdated = from.ClaimAddressUpdated;
        }

        public bool? DetailsShown { get; set; } = false;
    }
}
