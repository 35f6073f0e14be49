/*
 * Maps the real window onto a fixed 1920x1080 logical space by fitting the largest centered 16:9
 * rectangle into it. BeginGui scales the IMGUI matrix to that rectangle and must be paired with
 * EndGui, and DrawLetterboxBackground is meant to be drawn first. ScreenTopLeftToLogicalGui
 * applies the inverse mapping to screen points.
 */
using UnityEngine;

namespace Game.Systems
{
    // 全OS共通の論理画面サイズ: 16:9 の 1920x1080。
    // 実ウィンドウサイズは固定最小 960x540 を保証する。
    // 16:9 から外れたウィンドウでは Game 表示要素だけ比率を維持したまま余白を出す。
    public static class LogicalScreenUtility
    {
        public const float ReferenceWidth = 1920f;
        public const float ReferenceHeight = 1080f;
        public const int MinimumWindowWidth = 960;
        public const int MinimumWindowHeight = 540;
        public const float TargetAspect = ReferenceWidth / ReferenceHeight;

        public static float Width => ReferenceWidth;
        public static float Height => ReferenceHeight;

        public static void EnforceMinimumWindowSize()
        {
            int currentWidth = Screen.width;
            int currentHeight = Screen.height;

            // Fullscreen or not-yet-sized windows are left alone.
            if (Screen.fullScreen || currentWidth <= 0 || currentHeight <= 0)
            {
                return;
            }

            if (currentWidth >= MinimumWindowWidth && currentHeight >= MinimumWindowHeight)
            {
                return;
            }

            // Only the short side grows: 800x600 becomes 960x600.
            Screen.SetResolution(
                Mathf.Max(currentWidth, MinimumWindowWidth),
                Mathf.Max(currentHeight, MinimumWindowHeight),
                FullScreenMode.Windowed);
        }

        public static Rect ComputeViewportPixelRect()
        {
            return ComputeViewportPixelRect(Screen.width, Screen.height);
        }

        public static Rect ComputeViewportPixelRect(float screenWidth, float screenHeight)
        {
            if (screenWidth <= 0f || screenHeight <= 0f)
            {
                // A zero or negative size falls back to the reference rectangle.
                return new Rect(0f, 0f, ReferenceWidth, ReferenceHeight);
            }

            float screenAspect = screenWidth / screenHeight;
            if (screenAspect > TargetAspect)
            {
                // 横に長い場合は左右だけLetterboxにする。
                float viewportWidth = screenHeight * TargetAspect;
                return new Rect((screenWidth - viewportWidth) * 0.5f, 0f, viewportWidth, screenHeight);
            }

            // 縦に長い場合は上下だけLetterboxにする。
            float viewportHeight = screenWidth / TargetAspect;
            return new Rect(0f, (screenHeight - viewportHeight) * 0.5f, screenWidth, viewportHeight);
        }

        /// <summary>
        /// 以降のGUI描画を論理画面(1920x1080)座標系に切り替え、直前のGUI.matrixを返す。
        /// 呼出側は描画を終えたら必ずEndGuiで元に戻すこと。
        /// </summary>
        public static Matrix4x4 BeginGui()
        {
            Matrix4x4 previousMatrix = GUI.matrix;
            Rect viewport = ComputeViewportPixelRect();
            // The viewport keeps 16:9, so one scale fits both axes; a 960-wide viewport gives 0.5.
            float scale = viewport.width / ReferenceWidth;
            // The new transform is multiplied with the previous matrix rather than replacing it,
            // and that previous matrix is returned for EndGui.
            GUI.matrix = Matrix4x4.TRS(
                new Vector3(viewport.x, viewport.y, 0f),
                Quaternion.identity,
                new Vector3(scale, scale, 1f))
                * previousMatrix;
            return previousMatrix;
        }

        public static void EndGui(Matrix4x4 previousMatrix)
        {
            GUI.matrix = previousMatrix;
        }

        /// <summary>
        /// 論理画面の外側に出るLetterbox領域を color で塗りつぶす。
        /// 他のGUI描画より前に呼び、背景として敷けるようにすること。
        /// </summary>
        public static void DrawLetterboxBackground(Color color)
        {
            Color previousColor = GUI.color;
            GUI.color = color;
            // The rectangle is in raw screen pixels, so it covers the whole window only while
            // GUI.matrix is unscaled.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previousColor;
        }

        public static Vector2 ScreenTopLeftToLogicalGui(Vector2 screenTopLeftPosition)
        {
            Rect viewport = ComputeViewportPixelRect();
            float scale = viewport.width / ReferenceWidth;
            // A zero-width viewport would divide by zero, so the input is returned unchanged.
            if (scale <= 0f)
            {
                return screenTopLeftPosition;
            }

            // With the viewport at x 320 and scale 1, screen x 400 maps to logical 80; points in
            // the bars map outside 0 to 1920.
            return new Vector2(
                (screenTopLeftPosition.x - viewport.x) / scale,
                (screenTopLeftPosition.y - viewport.y) / scale);
        }
    }
}
