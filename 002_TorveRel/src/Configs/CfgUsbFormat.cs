namespace TorveRel.Configs
{
    /// <summary>
    /// Structure for USB output group and format
    /// </summary>
    public struct CfgUsbFormat
    {
        /// <summary>
        /// The config updated masks groups
        /// </summary>
        public string groups;

        /// <summary>
        /// The config updated masks bytes
        /// </summary>
        public string bytes;

        /// <summary>
        /// Returns Usb format struct from bytes
        /// </summary>
        /// <param name="groups">The config updated masks groups</param>
        /// <param name="bytes">The config updated masks bytes</param>
        /// <returns>Usb format struct</returns>
        public CfgUsbFormat FromData(string groups, string bytes)
        {
            // Instance method that ignores the instance's own fields and returns a new struct
            // built from the arguments.
            return new CfgUsbFormat
            {
                groups = groups,
                bytes = bytes
            };
        }
    }
}
