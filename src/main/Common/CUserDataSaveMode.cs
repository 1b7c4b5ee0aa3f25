/*
 * Enumerates the user-data save modes; None = 0 is what an unset field holds, and the rest run
 * from AppGlobals = 1 to TrackingData = 20.
 */
using System;

namespace VTA
{
    public enum UserDataSaveMode
    {
        None = 0,
        AppGlobals,
        Overview,
        Memory,
        MemoryIntro,
        MemoryResult,
        Welcome,
        WelcomeIntro,
        Learning,
        LearningIntro,
        LearningResult,
        MetaData,
        ProductItems,
        DataPool,
        FreeType,
        ContentSelectionMode,
        ProductSettingsData,
        ProductUserDataAll,
        ProductUserDataSelected,
        ExecTypeSelectionMode,
        TrackingData
    }
}
