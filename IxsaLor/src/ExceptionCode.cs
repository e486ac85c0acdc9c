/*
 * Numbers exception codes with explicit values from zero to seven, from Informational through
 * Disconnecting, so each code keeps a fixed number whatever the member order.
 */
namespace IxsaLor
{
  enum ExceptionCode
  {
                              Informational       = 0,
                              BadChecksum         = 1,
                              InvalidMessageCode  = 2,
                              InvalidMessageContent = 3,
                              UnexpectedMessage   = 4,
                              LogicError          = 5,
                              HardwareError       = 6,
    Disconnecting=7,
  }
}
