/*
 * Four planned actions, matching GenerationOutcome except for its Failed case.
 */
using EZSearchSets.Models;

namespace EZSearchSets.Services
{
    public enum PlannedAction
    {
        Create,
        Update,
        Replace,
        Skip
    }
}
