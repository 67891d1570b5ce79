using System;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;

namespace MapDestruction.Detection
{
    /// <summary>총알이 ImpactProperties가 있는 물체에 맞으면 게임이 ReceiveAttack을 부른다 — 그 뒤에 ImpactRouter로 넘긴다.</summary>
    [HarmonyPatch(typeof(ImpactProperties), nameof(ImpactProperties.ReceiveAttack))]
    internal static class ReceiveAttackPatch
    {
        private static void Postfix(ImpactProperties __instance, Attack attack)
        {
            try { ImpactRouter.OnAttack(__instance, attack); }
            catch (Exception ex) { Core.Log.Debug("총알 피격 처리 오류: " + ex.Message); }
        }
    }
}
