/*
 * Declares the two kinds of step: install and demolish.
 */
namespace GarriRex.Models
{
    public enum StepType
    {
        Install,
        Demolish
    }
}
