/*
 * Lists application error codes, with InternalError fixed at zero.
 */
namespace IxsaLor
{
  public enum ApplicationError
  {
    InternalError= 0,
    UnsupportedProduct,
  }
}
