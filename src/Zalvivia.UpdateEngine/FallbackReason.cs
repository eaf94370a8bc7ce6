/*
 * Why an incremental update stopped. FallbackPolicy decides which of these switch to the full
 * installer; the others leave the incremental path for the next attempt.
 */
namespace Zalvivia.UpdateEngine;

public enum FallbackReason
{
    None,
    DownloadFailed,
    Cancelled,
    ManifestInvalid,
    SignatureInvalid,
    PreconditionFailed,
    PayloadVerificationFailed,
    ApplyFailed,
    PostApplyVerificationFailed,
    SelfUpdateFailed,
    UnknownUpdateError
}
