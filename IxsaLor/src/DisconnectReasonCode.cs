/*
 * Gives disconnect reasons explicit numbers, with UNKNOWN set apart at 100.
 */
namespace IxsaLor
{
  enum DisconnectReasonCode
  {
    InternalError = 0,
    EnteringClinicianMode = 1,
    EnteringStorageMode = 2,
    UNKNOWN = 100,
  }
}
