/*
 * Declares a three-valued enum with explicit values and four short constants.
 */
namespace UCHTrapSync.Sync
{
    internal enum TrapControl
    {
        /// <summary>
        /// The values are explicit, so reordering the members keeps the numbers.
        /// </summary>
        Off = 0,
        Local = 1,
        Shared = 2
    }

    internal static class TsMsg
    {
        /// <summary>
        /// These are four distinct consecutive short values.
        /// </summary>
        internal const short Ping = 20001;
        internal const short Pong = 20002;
        internal const short State = 20003;
        internal const short PhaseRef = 20004;
    }
}
