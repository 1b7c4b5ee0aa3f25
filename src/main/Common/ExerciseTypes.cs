/*
 * Exercise kinds with fixed values 0 to 6; None = 0 is the default.
 */
namespace VTA
{
    public enum ExerciseTypes
    {
        None = 0,
        Welcome = 1,
        YesNo = 2,
        GapFiller = 3,
        Unscramble = 4,
        MC = 5,
        FindPairs = 6
    }
}
