/*
 * Sets each array element from index from up to the end to one value; a from at or past Length
 * changes nothing.
 */
namespace EV3.USB
{
    public static class ArrayExtensions
    {
        public static void Fill<T>(this T[] originalArray, T with, int from = 0)
        {
            for (var i = from; i < originalArray.Length; i++)
            {
                originalArray[i] = with;
            }
        }
    }
}
