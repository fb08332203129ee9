namespace MelviRix.Data.Core
{
    /// <summary>
    /// Status of a data value. A record stores it in the high byte of the 16-bit status word.
    /// </summary>
    public enum DataStatus
    {
        /// <summary>
        /// The value is valid.
        /// </summary>
        _valid = 0,

        /// <summary>
        /// The value could not be read.
        /// </summary>
        _readFailed = 0x0A
    }
}
