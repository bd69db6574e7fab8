/*
 * Array helpers that find a byte sequence and build jagged arrays.
 */
namespace RaltaVik.Helpers;

public static class ARRAY
{
    public static int IndexOf(byte[] haystack, byte[] needle)
    {
        if (haystack == null || needle == null || needle.Length == 0)
            return -1;
        // Returns the first index of the whole needle: {1,2,3,2,3} with {2,3} gives 1. Returns -1
        // for a null or empty needle, a null haystack, or no match.
        return haystack.AsSpan().IndexOf(needle);
    }

    public static T[][] CreateBiDimencional<T>(int rows, int cols)
    {
        var result = new T[rows][];
        for (int r = 0; r < rows; r++)
            result[r] = new T[cols];
        return result;
    }

    public static T[][] CreateBiDimencional<T>(int rows, int cols, T init)
    {
        var result = CreateBiDimencional<T>(rows, cols);
        // Each row gets its own array, but a reference-type init puts the same instance in every
        // cell.
        for (int r = 0; r < rows; r++)
            Array.Fill(result[r], init);
        return result;
    }
}
