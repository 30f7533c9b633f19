/*
 * Defines where a banner ad is placed on the screen.
 */
namespace CYNOVIA.Phone.Ads.SynoRen {
  public enum AdType {
    Bottom,
    Top,
  }
}
