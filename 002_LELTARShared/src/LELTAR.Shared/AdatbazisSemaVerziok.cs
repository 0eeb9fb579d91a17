namespace LELTAR.Shared;

/// <summary>
/// Közös adatbázissémák.
/// </summary>
public static class AdatbazisSemaVerziok
{
    /// <summary>
    /// Az aktuális közös adatbázisséma verziója.
    /// </summary>
    public const int Aktualis = 53;

    /// <summary>
    /// A verzionálás bevezetése előtti adatbázis alapértelmezett verziója.
    /// </summary>
    public const int VerzioszamNelkuliAdatbazis = 1;

    /// <summary>
    /// Az összes elérhető schemaverzió-migráció.
    /// </summary>
    public static IReadOnlyList<IAdatbazisMigracio> RegisztraltMigraciok =>
    [
        new AdatbazisMigracio_1_2_BizonylatKimenetiAllapotok(),
        new AdatbazisMigracio_2_3_BizonylatKorrekcio(),
        new AdatbazisMigracio_3_4_Bizonylatsorszamok(),
        new AdatbazisMigracio_4_5_HaviBizonylatszamEsRogzitoSzemely(),
        new AdatbazisMigracio_5_6_NavTranzakciok(),
        new AdatbazisMigracio_6_7_SzamlaKategoria(),
        new AdatbazisMigracio_7_8_ForditottAfa(),
        new AdatbazisMigracio_8_9_NavOutbox(),
        new AdatbazisMigracio_9_10_TermekFad(),
        new AdatbazisMigracio_10_11_BevetelezesFad(),
        new AdatbazisMigracio_11_12_NavKornyezet(),
        new AdatbazisMigracio_12_13_BevetelezesErvenytelenites(),
        new AdatbazisMigracio_13_14_PartnerKedvezmeny(),
        new AdatbazisMigracio_14_15_BizonylatForras(),
        new AdatbazisMigracio_15_16_ExcelBevetelezesAllapot(),
        new AdatbazisMigracio_16_17_BevetelezesPiszkozatTetel(),
        new AdatbazisMigracio_17_18_TermekAzonositok(),
        new AdatbazisMigracio_18_19_SzamlaPillanatkep(),
        new AdatbazisMigracio_19_20_SzamlaEmailOszlopok(),
        new AdatbazisMigracio_20_21_TechnikaiNavRendezesZar(),
        new AdatbazisMigracio_21_22_SzamlaBizonylatszamEgyediseg(),
        new AdatbazisMigracio_22_23_AfaCsoportAdoszam(),
        new AdatbazisMigracio_23_24_BevetelezesArPillanatkep(),
        new AdatbazisMigracio_24_25_CikkszamBeszallitoKapcsolat(),
        new AdatbazisMigracio_25_26_SajatVonalkod(),
        new AdatbazisMigracio_26_27_SajatVonalkodValasztas(),
        new AdatbazisMigracio_27_28_KedvezmenyAllapot(),
        new AdatbazisMigracio_28_29_NumerikusBizonylatPillanatkep(),
        new AdatbazisMigracio_29_30_NavBekuldesKeresArchivum(),
        new AdatbazisMigracio_30_31_LeltarErtekEltavolitas(),
        new AdatbazisMigracio_31_32_BeszerzesiArCacheHelyreallitas(),
        new AdatbazisMigracio_32_33_SzallitolevelOsszevonasElozmeny(),
        new AdatbazisMigracio_33_34_SajatVonalkodCode128C(),
        new AdatbazisMigracio_34_35_TermekCimkek(),
        new AdatbazisMigracio_35_36_BevetelezesCsomag(),
        new AdatbazisMigracio_36_37_NapiKeszletertek(),
        new AdatbazisMigracio_37_38_BevetelezesJarulekosKoltseg(),
        new AdatbazisMigracio_38_39_BevetelezesSzamlaVegosszeg(),
        new AdatbazisMigracio_39_40_KorrekcioFizetesiKontextus(),
        new AdatbazisMigracio_40_41_MunkalapPiszkozatok(),
        new AdatbazisMigracio_41_42_SzallitolevelBefizetesek(),
        new AdatbazisMigracio_42_43_KeszletFigyeles(),
        new AdatbazisMigracio_43_44_BeszallitoAdoszam(),
        new AdatbazisMigracio_44_45_NavKoltsegPotlas(),
        new AdatbazisMigracio_45_46_PartnerTipus(),
        new AdatbazisMigracio_46_47_KozosPartnerTorzs(null),
        new AdatbazisMigracio_47_48_NavTetelForras(),
        new AdatbazisMigracio_48_49_NavKimenoKeszlet(),
        new AdatbazisMigracio_49_50_NavEloleg(),
        new AdatbazisMigracio_50_51_BeszallitoRovidNev(),
        new AdatbazisMigracio_51_52_HelyiKibocsato(),
        new AdatbazisMigracio_52_53_OfflineSzallitolevelAtvetelek()
    ];
}
