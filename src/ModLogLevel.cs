/*
 * Defines four log levels, ordered from Off to Verbose.
 */
namespace UCHTrapSync
{
    public enum ModLogLevel
    {
        /// <summary>
        /// The members get implicit values 0 to 3 in declaration order.
        /// </summary>
        Off,
        Info,
        Debug,
        Verbose
    }
}
