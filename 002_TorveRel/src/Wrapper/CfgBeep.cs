namespace TorveRel.Wrapper
{
    /// <summary>
    /// Buzzer settings: volume 0..15, duration in 10 ms units (for example 20 gives 200 ms), and a
    /// repeat count.
    /// </summary>
    public struct CfgBeep
    {
        /// <summary>
        /// <see cref="byte"/> Volume between 0-15.
        /// </summary>
        public byte volume;

        /// <summary>
        /// <see cref="byte"/>Duration [duration*10 milliseconds].
        /// </summary>
        public byte duration;

        /// <summary>
        /// <see cref="byte"/>Repeat.
        /// </summary>
        public byte repeat;

        /// <summary>
        /// Returns beep struct from bytes.
        /// </summary>
        /// <param name="volume">Volume between 0-15.</param>
        /// <param name="duration">Duration [duration*10 milliseconds].</param>
        /// <param name="repeat">Repeat.</param>
        /// <returns>Beep struct.</returns>
        public static CfgBeep FromData(byte volume, byte duration, byte repeat)
        {
            return new CfgBeep
            {
                volume = volume,
                duration = duration,
                repeat = repeat
            };
        }
    }
}
