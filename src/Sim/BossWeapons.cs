/*
 * Holds a fixed lookup from weapon art key to the Vector2 point a shot drawing starts from; the
 * table is filled once, when the class is first used, and nothing here changes it afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    /// Muzzle offset per weapon art piece: the normalized point from which the shot drawing starts.
    public static class BossWeapons
    {
        /// <summary>
        /// Keys use the default case-sensitive string comparison, so a lookup must match the art
        /// name exactly. The open parasol has its own entry apart from the closed one. Some guns
        /// share a value: bw_lemat and bw_navycolt both map to (0.875, 0.222). Offsets run from x
        /// 0.438 for bw_derringer to 2.625 for bw_flag.
        /// </summary>
        public static readonly Dictionary<string, Vector2> Muzzle = new Dictionary<string, Vector2>
        {
            {"bw_bayonet", new Vector2(2.25f, 0.159f)}, {"bw_blunderbuss", new Vector2(1.375f, 0.159f)},
            {"bw_bowie", new Vector2(1.375f, 0.066f)}, {"bw_brand", new Vector2(2.188f, 0.003f)},
            {"bw_cane", new Vector2(1.188f, 0.003f)}, {"bw_cannon", new Vector2(1.375f, 0.128f)},
            {"bw_cards", new Vector2(1.125f, -0.012f)}, {"bw_censer", new Vector2(1.938f, 0.003f)},
            {"bw_coachgun", new Vector2(1.062f, 0.191f)}, {"bw_derringer", new Vector2(0.438f, 0.113f)},
            {"bw_flag", new Vector2(2.625f, 0.164f)}, {"bw_forceps", new Vector2(1.438f, 0.003f)},
            {"bw_gatling", new Vector2(1.5f, 0.159f)}, {"bw_hatchet", new Vector2(1.062f, 0.019f)},
            {"bw_knife", new Vector2(1.125f, 0.066f)}, {"bw_ladyluck", new Vector2(0.938f, 0.222f)},
            {"bw_lemat", new Vector2(0.875f, 0.222f)}, {"bw_navycolt", new Vector2(0.875f, 0.222f)},
            {"bw_parasol", new Vector2(2.125f, 0.034f)}, {"bw_parasol_open", new Vector2(1.875f, -0.016f)},
            {"bw_peacemaker", new Vector2(0.812f, 0.222f)}, {"bw_pickaxe", new Vector2(1.375f, 0.066f)},
            {"bw_rod", new Vector2(1.562f, 0.113f)}, {"bw_sabre", new Vector2(1.562f, 0.206f)},
            {"bw_schofield", new Vector2(0.938f, 0.222f)}, {"bw_sharps", new Vector2(1.562f, 0.222f)},
            {"bw_shotgun", new Vector2(1.438f, 0.191f)}, {"bw_staff", new Vector2(2.5f, 0.003f)},
            {"bw_torch", new Vector2(2.25f, 0.019f)}, {"bw_truncheon", new Vector2(1.5f, 0.003f)},
            {"bw_winchester", new Vector2(1.562f, 0.191f)}
        };

    }
}
