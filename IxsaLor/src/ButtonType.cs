/*
 * Enumerates three button kinds, numbered from zero in declaration order.
 */
namespace IxsaLor
{
  public enum ButtonType {Shoe, Wireless, Power}
}
