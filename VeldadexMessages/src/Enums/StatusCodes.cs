namespace Veldadex.Messages.Enums
{
    public static class StatusCodes
    {
        /// <summary>
        /// The response a pending message holds until its controller answers.
        /// </summary>
        public const ResponseCode ResponsePending = ResponseCode.NotApplicable;
    }
}
