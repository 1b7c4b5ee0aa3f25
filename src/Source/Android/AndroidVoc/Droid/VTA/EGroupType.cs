namespace VTA
{
    /// <summary>
    /// Filtergruppen-IDs (Spalte GID der Tabelle Filter in vbta.sqlite, FGID in metadata.json).
    /// Festlegung für die Verbdatenbank (CVBTABase liest die Gruppen sonst nur aus den Daten):
    ///   GID 1 = Units/Lektionen (metadata DCTF.dictfilterid_level_1, CVBTABase.FGIDUnit),
    ///   GID 2 = Abrufklasse (Klasse/Jahrgangsstufe), nach der das Wörterbuch die Karte einordnet.
    /// Die Infinitiv-Gruppe ermittelt CVBTABase.DBGetInfinitiveGID aus den Daten.
    /// </summary>
    public enum EGroupType
    {
        AbrufKlasse = 2
    }
}
