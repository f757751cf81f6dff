/*
 * Holds ShotsMode, one process-wide mutable flag readable and settable anywhere.
 */
namespace GaltaLia {
  internal static class SimHook {
    public static bool ShotsMode;
  }
}
