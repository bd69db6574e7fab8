using RaltaVik.Geometry;
using Xunit;

namespace RaltaVik.Tests;

/// <summary>
/// Each test feeds small hand-built inputs whose expected values can be worked out by hand.
/// </summary>
public class GeometryTests
{
    // Every row holds 1, 2, 3, ... across its columns.
    private static Matrix<float> Columns(int rows, int cols)
    {
        var mat = new Matrix<float>(rows, cols);
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                mat.data[r][c] = c + 1;
        return mat;
    }

    [Fact]
    public void ResizingAndConvertingAMatrixKeepsItsValues()
    {
        // ResizeSimple averages a sample with its eight neighbours, so a column keeps its value
        Assert.Equal(3f, Columns(6, 6).ResizeSimple(new Size(3, 3)).data[1][1]);
        // Upscaling 1, 2, 3 gives a last sample of 2.5, between columns 2 and 3 rather than the
        // edge value 3.
        Assert.Equal(2.5f, Columns(3, 3).ResizeSimple(new Size(6, 6)).data[5][5]);
        // Each source column covers two target columns, and the right pair comes out 1.5, not the
        // edge value 2.
        Assert.Equal(new[] { 1f, 1f, 1.5f, 1.5f }, Columns(2, 2).Resize(new Size(4, 4)).data[3]);

        // values past the scale are white, like the empty ones
        var floats = new Matrix<float>(1, 3, new float[] { 0, 5, 13 });
        var bytes = new Matrix<byte>(1, 3, new byte[] { 0, 5, 13 });
        Assert.Equal(new byte[] { 255, 100, 255 }, floats.ToGrayscale8());
        Assert.Equal(new byte[] { 255, 100, 255 }, bytes.ToGrayscale8());

        var mat = new Matrix<float>(2, 1, new float[] { 1, 2 });
        mat.ResizeRows(3);
        Assert.Equal(new[] { 1f, 2f, 0f }, mat.To1D());
        // The second argument shifts the rows down by one, so zeros pad both ends: 0, 1, 2, 0, 0.
        mat.ResizeRows(5, 1);
        Assert.Equal(new[] { 0f, 1f, 2f, 0f, 0f }, mat.To1D());
    }

    [Fact]
    public void LineFiltersTakeEverySample()
    {
        // the rolling median of five over six values has two windows: 0 and 10
        Assert.Equal(5f, Measure._Average(new float[] { 0, 0, 0, 10, 10, 10 }));
        // The zeros at both ends are dropped, leaving the 200 and 210 samples.
        Assert.Equal(new[] { 200f, 210f }, LineROI.RemoveZeros(new float[] { 0, 200, 210, 0 }).ToArray());
    }

    [Fact]
    public void HeightMapCleanUpCropsSmoothsAndMeasuresTheGrooves()
    {
        // three filled rows over an empty one: the crop keeps the three rows and every filled column
        var map = Enumerable.Range(0, 4).Select(r => Enumerable.Range(0, 30).Select(c => r < 3 && c >= 2 && c < 28 ? 25f : 0f).ToArray()).ToArray();
        var heightMap = new HeightMap(map);
        heightMap.ResizeData(map);
        Assert.Equal(3, heightMap.ResizedData.Length);
        // Columns 2 to 27 are filled, so each cropped row holds 26 values of 25.
        Assert.Equal(Enumerable.Repeat(25f, 26), heightMap.ResizedData[2]);

        heightMap.AvgLine(new[] { Enumerable.Repeat(10f, 8).ToArray() });
        Assert.Equal(10f, heightMap.AvgData[0][3]);

        // the sipe ends on the groove's last sloping sample, not on the surface after it
        var groove = new float[] { 1, 1, 1, 1, 1, 2, 3, 4, 5, 6, 7, 8, 8, 8, 8, 7, 6, 5, 4, 3, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        heightMap.BridgeDepthsLine(new[] { groove });
        Assert.Equal(groove.Select((v, c) => c >= 2 && c <= 20 ? v : 0), heightMap.SipesData[0]);
        // and a second groove, 22 columns on, just the same
        var grooves = groove[..27].Concat(groove[5..]).ToArray();
        heightMap.BridgeDepthsLine(new[] { grooves });
        Assert.Equal(grooves.Select((v, c) => c >= 2 && c <= 20 || c >= 24 && c <= 42 ? v : 0), heightMap.SipesData[0]);

        // two grooves, the second reaching the last column: each width sits at its deepest point
        heightMap.NormalizeBridges(new[] { new float[] { 0, 20, 22, 25, 22, 20, 0, 20, 23, 20 } });
        Assert.Equal(new[] { 0, 0, 0, 4, 0, 0, 0, 0, 2, 0 }, heightMap.DepthsBottomsWidthData[0]);
        // Depths count down from the 20 level, so 25 gives 5 and 23 gives 3.
        Assert.Equal(new[] { 0f, 0f, 2f, 5f, 2f, 0f, 0f, 0f, 3f, 0f }, heightMap.DepthsData[0]);
    }
}
