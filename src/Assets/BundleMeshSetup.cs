using MapDestruction.Core;
using UnityEngine;

namespace MapDestruction.Assets
{
    /// <summary>시작할 때 게임 번들 파일의 메시 색인을 백그라운드로 만든다.</summary>
    internal static class BundleMeshSetup
    {
        public static void Start()
        {
            if (!Settings.BundleMeshRead.Value) return;
            string root = Application.streamingAssetsPath; // 엔진 API — 메인 스레드에서 읽어 넘긴다
            Log.Msg($"게임 파일 색인 시작: {root}");
            BundleMeshLibrary.BeginIndex(root);
        }
    }
}
