using CyleMex.Net;

namespace CyleMex.Server
{
    /// <summary>
    /// The outcome of one GameType upload: either accepted, with its content, or refused, with an error code and a detail.
    /// </summary>
    public readonly struct UploadOutcome
    {
        public readonly bool Accepted;
        public readonly ErrorCode Code;
        public readonly string Detail;
        public readonly GameTypeContent Content;

        private UploadOutcome(bool accepted, ErrorCode code, string detail, GameTypeContent content)
        {
            Accepted = accepted;
            Code = code;
            // Detail is never null, so callers can print it without checking.
            Detail = detail ?? "";
            Content = content;
        }

        public static UploadOutcome Ok(GameTypeContent content) => new UploadOutcome(true, ErrorCode.None, null, content);
        /// <summary>
        /// A failure never carries content; only Ok sets it, paired with ErrorCode.None.
        /// </summary>
        public static UploadOutcome Failed(ErrorCode code, string detail) => new UploadOutcome(false, code, detail, null);
    }
}
