/*
 * Ends uploads and lists accepted game types. FinishUpload takes the upload out of the per-session
 * table before it does anything else. It then sends the client a ContentDone, logs the outcome and
 * invokes the upload's Done callback. MarkPublished checks the store's state for the hash,
 * publishes it once if needed, and always answers through the callback.
 */
using System;
using GameCommons.CustomContent;
using CyleMex.Net;

namespace CyleMex.Server
{
    public sealed partial class ContentService
    {
        /// <summary>Ends an upload once: the client hears how the transfer ended, then whoever waited on it.</summary>
        void FinishUpload(Upload upload, UploadOutcome outcome, ContentStatus status, ContentCode code, string detail)
        {
            // Only the upload still registered for its session is finished, so a second call for
            // the same upload returns here and Done is not invoked again.
            if (!uploads.TryGetValue(upload.Session, out var current) || current != upload) return;
            uploads.Remove(upload.Session);
            s.Outbox.Send(upload.Session, new ContentDone
            {
                TransferId = upload.TransferId, Status = status, Code = code, Detail = Clip(detail)
            });
            s.Log.Info($"upload of {upload.Hash.Short} from {upload.Session}: "
                + (outcome.Accepted ? "accepted" : $"{outcome.Code} {LogText.Clean(outcome.Detail, 200)}"));
            upload.Done?.Invoke(outcome);
        }

        /// <summary>Lists an accepted game type on this server.</summary>
        void MarkPublished(Hash32 hash, Uploader who, Action<ErrorCode, string> answer)
        {
            if (Store.Lookup(hash, out var stored) != StoredState.Accepted)
            {
                // Blocked, held, rejected and unknown hashes all land here, since Lookup returns
                // Accepted only for curated types and loadable accepted entries.
                answer(ErrorCode.ContentNotAvailable, "That game type isn't accepted on this server.");
                return;
            }
            // A type that is already published is not published again, but the caller still gets
            // Ok.
            if (!stored.Published)
            {
                Store.Publish(hash, who);
                s.Log.Info($"game type {hash.Short} published by {LogText.Clean(who.Name, 40)} ({who.Key.Short})");
            }
            answer(ErrorCode.Ok, "");
        }
    }
}
