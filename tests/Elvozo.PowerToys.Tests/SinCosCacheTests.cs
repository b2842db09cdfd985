using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class SinCosCacheTests
{
    [Fact]
    public void ConcurrentRequests_GetFilledTables()
    {
        const int pointsCount = 2_000_003; // large so that filling takes long; unique so that no other test cached it
        using var barrier = new Barrier(2);

        double LastCosine()
        {
            barrier.SignalAndWait();
            SinCosCache.GetSinCosTable(pointsCount, out _, out double[] cosValues);
            return cosValues[pointsCount - 1];
        }

        var first = Task.Run(LastCosine);
        var second = Task.Run(LastCosine);

        Assert.Equal(1.0, first.Result, 3);
        Assert.Equal(1.0, second.Result, 3);
    }
}
