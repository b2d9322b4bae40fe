/*
 * Declares patch run results and a check that the game is not running.
 */
namespace LanvaRel.Patching;

public enum PatchOutcome { Disabled, NoUpdate, Updated, Recovered }

public interface IGameProcessProbe
{
    void EnsureGameIsNotRunning();
}
