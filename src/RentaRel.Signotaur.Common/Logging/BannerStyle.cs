/*
 * Styles a banner line can take: body, title or muted.
 */
namespace RentaRel.Signotaur.Common.Logging;

public enum BannerStyle
{
  Body = 0,
  Title = 1,
  Muted = 2,
}
