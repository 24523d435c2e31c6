namespace TorveRel.Wrapper
{
    /// <summary>
    /// RGB color of the reader indicator.
    /// </summary>
    public struct CfgColor
    {
        /// <summary>
        /// <see cref="byte"/> Red component.
        /// </summary>
        public byte r;

        /// <summary>
        /// <see cref="byte"/> Green component.
        /// </summary>
        public byte g;

        /// <summary>
        /// <see cref="byte"/> Blue component.
        /// </summary>
        public byte b;

        /// <summary>
        /// Returns color struct from red, green and blue components.
        /// </summary>
        /// <param name="r">Red component.</param>
        /// <param name="g">Green component.</param>
        /// <param name="b">Blue component.</param>
        /// <returns>Color struct.</returns>
        public static CfgColor FromRgb(byte r, byte g, byte b)
        {
            // Plain value copy; any byte 0..255 is accepted for each component.
            return new CfgColor
            {
                r = r,
                g = g,
                b = b
            };
        }
    }
}
