/*
 * Names the word pairs for a boolean variable, sent as one byte in a variable definition.
 */
namespace IxsaLor
{
  public enum BooleanMeaningCode {TrueFalse,
                                  EnableDisable,
                                  OnOff,
                                  YesNo,
                                  SetClear}
}
