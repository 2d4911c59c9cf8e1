/*
 * Orders points left to right, breaking near-ties in x (within 1e-6) by putting the larger y
 * first; equal points count as before.
 */
namespace Support
{
    internal static class PointOrder
    {
        public static bool IsBefore((double x, double y) candidate, (double x, double y) other)
        {
            if (candidate.x < other.x - 1e-6)
            {
                return true;
            }
            if (candidate.x > other.x + 1e-6)
            {
                return false;
            }
            return candidate.y >= other.y;
        }
    }
}
