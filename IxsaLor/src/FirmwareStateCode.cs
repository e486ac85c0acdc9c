/*
 * Names five firmware states, numbered zero to four in declaration order.
 */
namespace IxsaLor
{
  public enum FirmwareStateCode {Idle, Verifying, Erasing, Writing, Completed}
}
