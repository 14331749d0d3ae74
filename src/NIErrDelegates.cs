/*
 * Declares the delegate shapes for the native error-status callbacks.
 */
namespace NationalInstruments.MXLC
{
  internal delegate bool nierr_ReallocJson(ref nierr_Status s, uint size);

  internal delegate void OnError(NIErrStatus status);
}
