/*
 * Numbers the kinds of data-transfer buffer with explicit values from zero to nine, so each code
 * keeps its number even if the members are reordered.
 */
namespace IxsaLor
{
  enum DataTransferBufferCode
  {
                          None = 0,
                          Recording = 1,
                          ApplicationStorage = 2,
                          FirmwareImage = 3,
                          Memory = 4,
                          Flash = 5,
                          Accumulator = 6,
                          TroubleLog = 7,
                          Cadence = 8,
                          TestPattern = 9,
  }
}
