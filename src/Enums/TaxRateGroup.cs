/*
 * Names six tax rate groups, A through F, with default values 0 to 5.
 */
namespace BELDALIA.Enums
{
    public enum TaxRateGroup
    {
        A,
        B,
        C,
        D,
        E,
        F
    }
}
