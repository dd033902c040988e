namespace RentaRel.Signotaur.Common.Adcs;

// CT_FLAG bits used by the ADCS probe endpoint to tell the GUI which names a
// template actually supports.
public static class AdcsTemplateNameFlags
{
  public const int CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT = 0x0000_0001;
  public const int CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME = 0x0001_0000;

  /// <summary>
  /// Each flag is tested on its own, so a value such as 0x0001_0001 gives true for both the subject
  /// and the SAN.
  /// </summary>
  public static (bool AllowsSubject, bool AllowsSan) Parse(int nameFlag)
  {
    return (
      (nameFlag & CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT) != 0,
      (nameFlag & CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME) != 0);
  }
}
