/*
 * Draws hitbox outlines in world space as line segments through Debug.DrawLine, each kept visible
 * for the given duration. Circles are approximated by a fixed polygon. Capsules are built from two
 * end circles joined by two side lines. Boxes are built from four corners rotated about their
 * center. Circles, crosses and capsules with a non-positive size are skipped, while boxes are
 * clamped to a tiny minimum size instead.
 */
using UnityEngine;

namespace Game.Controllers
{
    internal static class DebugHitboxDrawer
    {
        /// <summary>
        /// Number of straight segments per circle, so each step covers 18 degrees.
        /// </summary>
        private const int CircleSegments = 20;

        public static void DrawCircle(Vector2 center, float radius, Color color, float duration = 0f)
        {
            if (radius <= 0f)
            {
                return;
            }

            // Starts at angle zero, the point to the right of center. The loop runs i up to and
            // including CircleSegments, so the last point lands back at 2π and closes the outline.
            var previous = center + new Vector2(radius, 0f);
            for (var i = 1; i <= CircleSegments; i++)
            {
                var angle = i / (float)CircleSegments * Mathf.PI * 2f;
                var next = center + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                Debug.DrawLine(previous, next, color, duration);
                previous = next;
            }
        }

        public static void DrawCross(Vector2 center, float halfSize, Color color, float duration = 0f)
        {
            if (halfSize <= 0f)
            {
                return;
            }

            var horizontal = new Vector2(halfSize, 0f);
            var vertical = new Vector2(0f, halfSize);
            Debug.DrawLine(center - horizontal, center + horizontal, color, duration);
            Debug.DrawLine(center - vertical, center + vertical, color, duration);
        }

        public static void DrawBox(Vector2 center, Vector2 size, float rotationDegrees, Color color, float duration = 0f)
        {
            // Half extents are floored at 0.005 so a zero or negative size still draws as a small
            // box. Corners rotate around the local origin before center is added, so the box turns
            // about its own center.
            var halfX = Mathf.Max(0.005f, size.x * 0.5f);
            var halfY = Mathf.Max(0.005f, size.y * 0.5f);
            var bottomLeft = Rotate(new Vector2(-halfX, -halfY), rotationDegrees) + center;
            var topLeft = Rotate(new Vector2(-halfX, halfY), rotationDegrees) + center;
            var topRight = Rotate(new Vector2(halfX, halfY), rotationDegrees) + center;
            var bottomRight = Rotate(new Vector2(halfX, -halfY), rotationDegrees) + center;

            Debug.DrawLine(bottomLeft, topLeft, color, duration);
            Debug.DrawLine(topLeft, topRight, color, duration);
            Debug.DrawLine(topRight, bottomRight, color, duration);
            Debug.DrawLine(bottomRight, bottomLeft, color, duration);
        }

        public static void DrawCapsule(Vector2 center, Vector2 axis, float halfSegment, float radius, Color color, float duration = 0f)
        {
            radius = Mathf.Max(0f, radius);
            if (radius <= 0f)
            {
                return;
            }

            // A near-zero axis falls back to up, so the Normalize call below always has a
            // direction to work with.
            if (axis.sqrMagnitude <= 0.0001f)
            {
                axis = Vector2.up;
            }

            axis.Normalize();
            halfSegment = Mathf.Max(0f, halfSegment);

            // With no straight section, the capsule reduces to a single circle.
            if (halfSegment <= 0f)
            {
                DrawCircle(center, radius, color, duration);
                return;
            }

            // ortho is the axis turned 90 degrees counterclockwise; shifting the segment ends by
            // ±radius along it gives the side lines tangent to both end circles. Example: axis
            // (0,1), halfSegment 1, radius 0.5 at the origin gives circles at (0,±1) and side
            // lines at x = ±0.5.
            var ortho = new Vector2(-axis.y, axis.x);
            var start = center - axis * halfSegment;
            var end = center + axis * halfSegment;

            DrawCircle(start, radius, color, duration);
            DrawCircle(end, radius, color, duration);

            Debug.DrawLine(start + ortho * radius, end + ortho * radius, color, duration);
            Debug.DrawLine(start - ortho * radius, end - ortho * radius, color, duration);
        }

        /// <summary>
        /// Counterclockwise 2D rotation, so (1,0) turned by 90 degrees gives (0,1), within float
        /// rounding.
        /// </summary>
        public static Vector2 Rotate(Vector2 value, float degrees)
        {
            var radians = degrees * Mathf.Deg2Rad;
            var sin = Mathf.Sin(radians);
            var cos = Mathf.Cos(radians);
            return new Vector2(value.x * cos - value.y * sin, value.x * sin + value.y * cos);
        }
    }
}
