/*
 * Names six state slots, numbered 0 to 5, from warm-up through the battle kinds.
 */
namespace VTA
{
    public enum CUserDataListObjEnum
    {
        StateWarmUp = 0,
        StateTraining,
        StateBattleLast,
        StateBattleMC,
        StateBattleDTG,
        StateBattleGap
    }
}
