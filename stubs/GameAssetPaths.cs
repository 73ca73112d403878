// Stands in for RoR2BepInExPack's asset addresses.
namespace RoR2BepInExPack.GameAssetPathsBetter
{
    public static class RoR2_DLC4_Wake
    {
        public const string WakeAltar_prefab = "WakeAltar.prefab", WakeAltarPage_prefab = "WakeAltarPage.prefab";
    }

    public static class RoR2_DLC4_CursedBook
    {
        public const string PageDie_asset = "PageDie.asset";
    }
}
