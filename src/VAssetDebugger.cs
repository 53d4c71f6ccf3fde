/*
 * Draws a runtime IMGUI overlay, toggled with F12, that lists the asset bundles and assets tracked
 * by a VAssetSystem. A hidden host object that persists across scenes is created automatically at
 * startup. It looks up the system through the first LifetimeScope's container and retries once per
 * frame until it succeeds or reaches the retry limit. While the overlay is open, OnGUI takes
 * throttled snapshots of the system's debug lists and counts. It then draws a summary header, a
 * bundle table and an asset table side by side, and a colour legend footer. The draw methods read
 * only the cached snapshots, never the system directly.
 */
using System.Collections.Generic;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace VContainerFramework.Framework
{
    public class VAssetDebugger : MonoBehaviour
    {
        private VAssetSystem _system;
        private bool _show;
        /// <summary>
        /// Counts retries after the attempt in Start. With MaxRetries at 30, the lookup is tried at
        /// most 31 times, one per frame, and then abandoned, which leaves the overlay permanently
        /// hidden.
        /// </summary>
        private int _retryCount;
        private const int MaxRetries = 30;
        private Vector2 _scrollBundles;
        private Vector2 _scrollAssets;
        private float _lastRefresh = float.NegativeInfinity;
        private const float RefreshInterval = 0.3f;

        /// <summary>
        /// Snapshot rows from GetBundleDebugInfo. A recycleBinPutInTime above zero is treated as
        /// the realtimeSinceStartup stamp of entering the recycle bin, and zero or less as not
        /// being in it. The list is null until the first Refresh.
        /// </summary>
        private List<(string name, int refs, int assetCount, bool resident, float recycleBinPutInTime)> _bundles;
        private List<(string path, int refs, string bundleName)> _assets;
        /// <summary>
        /// Header figures are cached by Refresh, so they change only with each snapshot.
        /// </summary>
        private int _bundleCount, _assetCount, _totalRefs;

        // 颜色
        private static readonly Color BgColor = new Color(0.08f, 0.08f, 0.08f, 0.92f);
        private static readonly Color HeaderBg = new Color(0.15f, 0.15f, 0.15f);
        private static readonly Color RowEven = new Color(0.12f, 0.12f, 0.12f, 0.6f);
        private static readonly Color RowOdd = new Color(0.16f, 0.16f, 0.16f, 0.6f);
        private static readonly Color Green = new Color(0.3f, 0.85f, 0.3f);
        private static readonly Color Red = new Color(0.9f, 0.3f, 0.25f);
        private static readonly Color Cyan = new Color(0.3f, 0.75f, 0.95f);
        private static readonly Color Gray = new Color(0.45f, 0.45f, 0.45f);

        /// <summary>
        /// Pixel sizes for the table row, the table column header, the summary header and the
        /// footer, plus the top and bottom margin.
        /// </summary>
        const int ROW_H = 22;
        const int HDR_H = 26;
        const int HEADER_H = 40;
        const int FOOTER_H = 30;
        const int TOP_Y = 8;

        private GUIStyle _hdr;
        private GUIStyle _row;
        private GUIStyle _title;
        private GUIStyle _stat;

        /// <summary>
        /// Runs once after the first scene loads, which is Unity's default for this attribute, so
        /// the overlay exists without being placed in any scene. DontDestroyOnLoad keeps it across
        /// scene changes, and HideInHierarchy keeps it out of the Hierarchy window.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void AutoAttach()
        {
            var go = new GameObject("[VAssetDebugger]");
            go.hideFlags = HideFlags.HideInHierarchy;
            go.AddComponent<VAssetDebugger>();
            DontDestroyOnLoad(go);
        }

        private void Start()
        {
            TryResolveSystem();
            // Styles are built once here and shared by every OnGUI pass. Both tables later
            // overwrite _row's text colour per row.
            _hdr = new GUIStyle { normal = { textColor = new Color(0.7f, 0.7f, 0.7f) }, fontStyle = FontStyle.Bold, fontSize = 13, padding = new RectOffset(4, 2, 3, 3) };
            _row = new GUIStyle { fontSize = 13, padding = new RectOffset(4, 2, 2, 2) };
            _title = new GUIStyle { fontStyle = FontStyle.Bold, fontSize = 14, normal = { textColor = Color.white }, padding = new RectOffset(6, 4, 4, 4) };
            _stat = new GUIStyle { fontSize = 13, normal = { textColor = new Color(0.75f, 0.75f, 0.75f) }, padding = new RectOffset(4, 4, 3, 3) };
        }

        private void TryResolveSystem()
        {
            var scope = Object.FindObjectOfType<LifetimeScope>();
            // Takes the first LifetimeScope found. If there is none, if it has no container, or if
            // the resolved object is not the concrete VAssetSystem, _system stays null and OnGUI
            // draws nothing.
            _system = scope?.Container?.Resolve(typeof(IVAssetSystem), null) as VAssetSystem;
        }

        private void Update()
        {
            if (_system == null && _retryCount < MaxRetries)
            {
                _retryCount++;
                TryResolveSystem();
            }
            // The toggle is read every frame, even before the system is found, but the overlay
            // draws only once _system is set.
            if (Input.GetKeyDown(KeyCode.F12))
            {
                _show = !_show;
            }
        }

        private void OnGUI()
        {
            if (!_show || _system == null) return;
            // Refresh runs at most once every RefreshInterval seconds of real time, so the lists
            // are snapshots. It uses the unscaled clock, so refreshes continue while timeScale is
            // zero. It also runs only while the overlay is shown, and _lastRefresh starts at negative
            // infinity, so the first open fills the lists before any panel reads them, even in the
            // first RefreshInterval after startup.
            if (Time.realtimeSinceStartup - _lastRefresh > RefreshInterval) Refresh();

            // Margins of 8 on the left, between the panels and on the right take 24 pixels. For
            // example, a 1920-wide screen gives two 948-wide columns at x 8 and x 964.
            int colW = (Screen.width - 24) / 2;
            // This is the height left after the summary header, the footer and the top and bottom
            // margins. For example, a 1080-high screen gives 1080 - (40 + 30 + 16) = 994.
            int contentH = Screen.height - (HEADER_H + FOOTER_H + TOP_Y * 2);

            // 背景
            Texture2D bg = Texture2D.whiteTexture;
            // GUI.color tints every later draw call, so it is set to the backdrop colour only for
            // this texture and reset to white straight after. The draw methods follow the same
            // pattern.
            GUI.color = BgColor;
            GUI.DrawTexture(new Rect(4, 4, Screen.width - 8, Screen.height - 8), bg);
            GUI.color = Color.white;

            // 标题栏
            DrawHeader(8, TOP_Y, Screen.width - 16);

            // 左右面板
            DrawBundlesPanel(8, TOP_Y + HEADER_H + 4, colW, contentH);
            DrawAssetsPanel(8 + 8 + colW, TOP_Y + HEADER_H + 4, colW, contentH);

            // 底栏
            DrawFooter(8, Screen.height - FOOTER_H - TOP_Y, Screen.width - 16);
        }

        private void Refresh()
        {
            _lastRefresh = Time.realtimeSinceStartup;
            // The lists are replaced rather than merged, so rows that vanish from the system
            // disappear at the next refresh.
            _bundles = _system.GetBundleDebugInfo();
            _assets = _system.GetAssetDebugInfo();
            _bundleCount = _bundles.Count;
            _assetCount = _assets.Count;
            _totalRefs = 0;
            // The total adds up asset refs only. Bundle refs appear per row but are not summed.
            for (int i = 0; i < _assets.Count; i++) _totalRefs += _assets[i].refs;
        }

        private void DrawHeader(float x, float y, float w)
        {
            string nextCollect = "-";
            float now = Time.realtimeSinceStartup;
            float soonest = float.MaxValue;
            for (int i = 0; i < _bundles.Count; i++)
            {
                if (_bundles[i].recycleBinPutInTime > 0 && _bundles[i].refs <= 0)
                {
                    // recycleBinPutInTime is a realtimeSinceStartup timestamp, and 8.0f is
                    // subtracted from the time elapsed since it. For example, a stamp of 100 at
                    // now = 105 gives 3.0s. Rows already past the 8 seconds are skipped. When
                    // several rows qualify, the soonest sets the text.
                    float remain = SecondsLeft(now, _bundles[i].recycleBinPutInTime);
                    if (remain > 0 && remain < soonest) { soonest = remain; nextCollect = $"{remain:F1}s"; }
                }
            }
            GUI.Box(new Rect(x, y, w, HEADER_H - 4), "");
            // Counts come from the last snapshot. nextCollect stays "-" when no unreferenced
            // bundle has time left.
            GUI.Label(new Rect(x + 8, y + 6, w - 16, HEADER_H - 12),
                $"<b>AB包: {_bundleCount}</b>  |  <b>资源: {_assetCount}</b>  |  <b>总引用: {_totalRefs}</b>  |  下次回收: {nextCollect}  |  <color=#888>F12</color>", _title);
        }

        /// <summary>Seconds until a bundle put in the recycle bin at the stamp is collected.</summary>
        private static float SecondsLeft(float now, float recycleBinPutInTime) => 8.0f - (now - recycleBinPutInTime);

        private void DrawBundlesPanel(float x, float y, float w, float h)
        {
            // 表头
            GUI.color = HeaderBg;
            GUI.DrawTexture(new Rect(x, y, w, HDR_H), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The right-hand columns sit at fixed offsets of 200, 160, 102 and 70 pixels from the
            // panel's right edge, so only the name column grows with the screen width.
            GUI.Label(new Rect(x + 4, y + 3, w - 200 - 4, HDR_H - 6), "包名", _hdr);
            GUI.Label(new Rect(x + w - 200, y + 3, 38, HDR_H - 6), "引用", _hdr);
            GUI.Label(new Rect(x + w - 160, y + 3, 56, HDR_H - 6), "资源数", _hdr);
            GUI.Label(new Rect(x + w - 102, y + 3, 30, HDR_H - 6), "常驻", _hdr);
            GUI.Label(new Rect(x + w - 70, y + 3, 68, HDR_H - 6), "回收倒计时", _hdr);

            float viewTop = y + HDR_H + 2;
            float viewH = h - HDR_H - 2;
            int totalH = _bundles.Count * ROW_H;
            // The content rect is 16 pixels narrower than the view to leave room for the vertical
            // scrollbar. Its height is one row per bundle, and at least 1 pixel when the list is
            // empty. For example, 50 bundles give 1100 pixels, and the view scrolls once that
            // exceeds viewH.
            _scrollBundles = GUI.BeginScrollView(new Rect(x, viewTop, w, viewH), _scrollBundles,
                new Rect(0, 0, w - 16, totalH > 0 ? totalH : 1));

            for (int i = 0; i < _bundles.Count; i++)
            {
                var b = _bundles[i];
                // Inside the scroll view, coordinates are relative to the content rect, so rows
                // start at 0. Each row background is one pixel shorter than ROW_H, which leaves a
                // separator line.
                int ry = i * ROW_H;
                float rw = w - 16;

                GUI.color = (i % 2 == 0) ? RowEven : RowOdd;
                GUI.DrawTexture(new Rect(0, ry, rw, ROW_H - 1), Texture2D.whiteTexture);

                // 状态点
                Color dot;
                // The checks run in priority order. Awaiting collection wins over loaded assets,
                // which win over resident. Reordering them changes which colour a row shows.
                if (b.recycleBinPutInTime > 0 && b.refs <= 0) dot = Red;
                else if (b.assetCount > 0) dot = Green;
                else if (b.resident) dot = Cyan;
                else dot = Gray;
                GUI.color = dot;
                GUI.Label(new Rect(2, ry, 16, ROW_H), "●");
                GUI.color = Color.white;

                // _row is shared, so its colour must be set before each row's labels. Here the
                // text takes the dot colour.
                _row.normal.textColor = dot;
                // The name spans from 18 to rw - 204, leaving a 4-pixel gap before the refs
                // column.
                GUI.Label(new Rect(18, ry, rw - 222, ROW_H), b.name ?? "-", _row);
                GUI.Label(new Rect(rw - 200, ry, 38, ROW_H), b.refs.ToString(), _row);
                GUI.Label(new Rect(rw - 160, ry, 56, ROW_H), b.assetCount.ToString(), _row);
                GUI.Label(new Rect(rw - 102, ry, 30, ROW_H), b.resident ? "✓" : "", _row);
                // This shows the seconds left, as the header does. A zero stamp leaves the cell
                // blank.
                string countdown = b.recycleBinPutInTime > 0 ? $"{SecondsLeft(Time.realtimeSinceStartup, b.recycleBinPutInTime):F1}s" : "";
                // Unlike the header, a row shows the countdown whatever its refs and even after it
                // turns negative. For example, ten seconds after the stamp the cell shows -2.0s.
                GUI.Label(new Rect(rw - 70, ry, 68, ROW_H), countdown, _row);
            }
            GUI.EndScrollView();
        }

        private void DrawAssetsPanel(float x, float y, float w, float h)
        {
            // 表头
            GUI.color = HeaderBg;
            GUI.DrawTexture(new Rect(x, y, w, HDR_H), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(x + 4, y + 3, w - 106, HDR_H - 6), "路径", _hdr);
            GUI.Label(new Rect(x + w - 100, y + 3, 38, HDR_H - 6), "引用", _hdr);
            GUI.Label(new Rect(x + w - 60, y + 3, 58, HDR_H - 6), "归属AB", _hdr);

            float viewTop = y + HDR_H + 2;
            float viewH = h - HDR_H - 2;
            // Same scroll layout as the bundle table, with one ROW_H row per asset.
            int totalH = _assets.Count * ROW_H;
            _scrollAssets = GUI.BeginScrollView(new Rect(x, viewTop, w, viewH), _scrollAssets,
                new Rect(0, 0, w - 16, totalH > 0 ? totalH : 1));

            for (int i = 0; i < _assets.Count; i++)
            {
                var a = _assets[i];
                int ry = i * ROW_H;
                float rw = w - 16;

                GUI.color = (i % 2 == 0) ? RowEven : RowOdd;
                GUI.DrawTexture(new Rect(0, ry, rw, ROW_H - 1), Texture2D.whiteTexture);

                // 状态点
                GUI.color = a.refs > 1 ? Cyan : (a.refs > 0 ? Green : Gray);
                // The dot is tinted by the line above: cyan for two or more references, green for
                // exactly one and gray for zero or fewer.
                GUI.Label(new Rect(2, ry, 16, ROW_H), "●");
                GUI.color = Color.white;

                // Unreferenced assets are greyed out, and referenced ones show white text.
                _row.normal.textColor = (a.refs > 0) ? Color.white : Gray;
                GUI.Label(new Rect(18, ry, rw - 122, ROW_H), a.path ?? "-", _row);
                GUI.Label(new Rect(rw - 100, ry, 38, ROW_H), a.refs.ToString(), _row);
                GUI.Label(new Rect(rw - 60, ry, 58, ROW_H), a.bundleName ?? "-", _row);
            }
            GUI.EndScrollView();
        }

        private void DrawFooter(float x, float y, float w)
        {
            GUI.color = new Color(0.15f, 0.15f, 0.15f, 0.9f);
            GUI.DrawTexture(new Rect(x, y, w, FOOTER_H - 2), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The legend describes the bundle dots: green for loaded assets, red for awaiting
            // collection, cyan for resident and gray for idle. The asset table reuses these
            // colours with its own meaning, where cyan means more than one reference.
            GUI.Label(new Rect(x + 8, y + 4, w - 16, FOOTER_H - 8),
                "●绿=活跃  ●红=待回收  ◆蓝=常驻  ○灰=空闲", _stat);
        }
    }
}
