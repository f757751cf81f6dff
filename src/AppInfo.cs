/*
 * Compile-time constants for the app's version, display name and publisher.
 */
namespace GaltaLia {
public static class AppInfo {
  public const string Version = "0.4.2";
  public const string DisplayName = "보따리";
  public const string Publisher = "예시공방";
}

}
