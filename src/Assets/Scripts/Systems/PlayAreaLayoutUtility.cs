/*
 * Converts world-space extents for a portrait play area into pixel rectangles for an orthographic
 * camera. TryGetCameraWorldBounds reads the edges of a live camera's view.
 * ComputePlayAreaScreenRect rebuilds those edges from an explicit position, size and screen
 * dimensions, maps the play area through them, and clamps the result so minimum sizes and a
 * right-hand panel fit.
 */
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// 正射投影 Main Camera と縦長プレイエリアの共通計算。
    /// </summary>
    public static class PlayAreaLayoutUtility
    {
        /// <summary>正射投影カメラのワールド上の左右下上（orthographic）。正射投影でない場合は false を返す。</summary>
        public static bool TryGetCameraWorldBounds(Camera cam, out float left, out float right, out float bottom, out float top)
        {
            // Outputs are zeroed first so callers get defined values when false is returned.
            left = right = bottom = top = 0f;
            if (cam == null || !cam.orthographic)
            {
                return false;
            }

            Vector3 p = cam.transform.position;
            var size = cam.orthographicSize;
            // Orthographic size is half the view height and the width follows the aspect: size 5
            // at aspect 0.5625 gives halfW 2.8125.
            var halfW = size * cam.aspect;
            left = p.x - halfW;
            right = p.x + halfW;
            bottom = p.y - size;
            top = p.y + size;
            return true;
        }

        /// <summary>ワールドの縦長矩形を、スクリーン座標（左上原点）の矩形に変換する。</summary>
        public static Rect ComputePlayAreaScreenRect(
            StageTimelineData stageTimelineData,
            Vector2 fallbackPlayAreaX,
            Vector2 fallbackPlayAreaY,
            Vector2 cameraWorldPosition,
            float cameraOrthographicSize,
            float screenWidth,
            float screenHeight,
            float minWidth = 80f,
            float rightPanelMinWidth = 140f)
        {
            float xMinWorld = Mathf.Min(fallbackPlayAreaX.x, fallbackPlayAreaX.y);
            float xMaxWorld = Mathf.Max(fallbackPlayAreaX.x, fallbackPlayAreaX.y);
            float yMinWorld = Mathf.Min(fallbackPlayAreaY.x, fallbackPlayAreaY.y);
            float yMaxWorld = Mathf.Max(fallbackPlayAreaY.x, fallbackPlayAreaY.y);

            // Stage data, when present, replaces the fallback ranges entirely, and its min and max
            // values are used as given without reordering.
            if (stageTimelineData != null)
            {
                xMinWorld = stageTimelineData.PlayAreaXMin;
                xMaxWorld = stageTimelineData.PlayAreaXMax;
                yMinWorld = stageTimelineData.PlayAreaYMin;
                yMaxWorld = stageTimelineData.PlayAreaYMax;
            }

            float half = Mathf.Max(0.1f, cameraOrthographicSize);
            // Example: size 5 on a 1080x1920 screen gives halfW 2.8125, so world x -2 maps to
            // InverseLerp(-2.8125, 2.8125, -2) ≈ 0.144, about 156 px.
            float halfW = half * (screenWidth / Mathf.Max(1f, screenHeight));
            float halfH = half;
            float camLeft = cameraWorldPosition.x - halfW;
            float camRight = cameraWorldPosition.x + halfW;
            float camBottom = cameraWorldPosition.y - halfH;
            float camTop = cameraWorldPosition.y + halfH;

            // InverseLerp clamps to 0..1, so any part of the play area outside the camera view
            // collapses onto the screen edge.
            float screenLeft = Mathf.InverseLerp(camLeft, camRight, xMinWorld) * screenWidth;
            float screenRight = Mathf.InverseLerp(camLeft, camRight, xMaxWorld) * screenWidth;
            float screenBottom = Mathf.InverseLerp(camBottom, camTop, yMinWorld) * screenHeight;
            float screenTop = Mathf.InverseLerp(camBottom, camTop, yMaxWorld) * screenHeight;

            // Flips y because world y grows upward while the returned rect uses a top-left origin.
            float topFromTop = screenHeight - screenTop;
            float bottomFromTop = screenHeight - screenBottom;
            var rect = Rect.MinMaxRect(screenLeft, topFromTop, screenRight, bottomFromTop);

            rect.xMin = Mathf.Clamp(rect.xMin, 0f, Mathf.Max(0f, screenWidth - minWidth));
            // Keeps the width at least minWidth and ends xMax before the right panel space, unless
            // that limit falls below xMin + minWidth.
            rect.xMax = Mathf.Clamp(rect.xMax, rect.xMin + minWidth, Mathf.Max(rect.xMin + minWidth, screenWidth - rightPanelMinWidth));
            // Height follows the same rule with a fixed 80 px minimum.
            rect.yMin = Mathf.Clamp(rect.yMin, 0f, Mathf.Max(0f, screenHeight - 80f));
            rect.yMax = Mathf.Clamp(rect.yMax, rect.yMin + 80f, screenHeight);
            return rect;
        }
    }
}
