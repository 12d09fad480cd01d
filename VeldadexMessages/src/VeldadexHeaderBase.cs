namespace Veldadex.Messages
{
    /// <summary>
    ///     Base class for Veldadex Messaging
    /// </summary>
    public abstract class VeldadexHeaderBase
    {
        /// <summary>
        ///     Convert the header to a byte array
        /// </summary>
        public abstract byte[] ToByteArray();
    }
}
