using System;
using System.Collections.Generic;
using Xunit;

public class NumberParserTests
{
    [Theory]
    [InlineData("12", 12)]
    [InlineData("-305", -305)]
    public void ParseInt_ParsesObjIndex(string text, int expected)
    {
        Assert.Equal(expected, NumberParser.ParseInt(text.ToCharArray(), 0, text.Length));
    }

    [Theory]
    [InlineData("1.5", 1.5f)]
    [InlineData("-0.25", -0.25f)]
    [InlineData("3", 3f)]
    [InlineData("1.5e3", 1500f)]
    [InlineData("0.1234567891", 0.1234567891f)] // more decimals than the integer path holds
    public void ParseFloat_ParsesObjCoordinate(string text, float expected)
    {
        Assert.Equal(expected, NumberParser.ParseFloat(text.ToCharArray(), 0, text.Length), 5);
    }

    [Fact]
    public void ParseFloat_ReadsTokenInsideLine()
    {
        var line = "v 1.25 -2.5 3".ToCharArray();

        Assert.Equal(-2.5f, NumberParser.ParseFloat(line, 7, 4));
    }
}

public class NumberValidatorTests
{
    [Theory]
    [InlineData(1.0, true)]
    [InlineData(double.NaN, false)]
    [InlineData(double.PositiveInfinity, false)]
    public void IsFinite_AcceptsOnlyFiniteNumbers(double value, bool expected)
    {
        Assert.Equal(expected, NumberValidator.IsFinite(value));
    }
}

public class WeakListTests
{
    private sealed class Item
    {
    }

    [Fact]
    public void AddRemove_KeepsOrderAndCount()
    {
        var first = new Item();
        var second = new Item();
        var third = new Item();

        var weakList = new WeakList<Item>();
        weakList.Add(first);
        weakList.Add(second);
        weakList.Add(third);

        Assert.True(weakList.Remove(second));
        Assert.False(weakList.Remove(second));
        Assert.Equal(2, weakList.Count);
        Assert.Equal(new[] { first, third }, weakList.Enumerate());

        GC.KeepAlive(first);
        GC.KeepAlive(third);
    }

    [Fact]
    public void RemoveDuringForEach_VisitsTheRest()
    {
        var items = new[] { new Item(), new Item(), new Item() };

        var weakList = new WeakList<Item>();
        foreach (var item in items)
            weakList.Add(item);

        var visited = new List<Item>();
        weakList.ForEach(item =>
        {
            visited.Add(item);
            weakList.Remove(item); // an item removes itself while the list is walked (as rendering subscribers do)
        });

        Assert.Equal(items, visited);
        Assert.Equal(0, weakList.Count);
    }

    [Fact]
    public void CollectedItems_ArePruned()
    {
        var alive = new Item();

        var weakList = new WeakList<Item>();
        AddUnreferencedItem(weakList);
        weakList.Add(alive);

        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        weakList.PruneDead();

        Assert.Equal(1, weakList.Count);
        Assert.Same(alive, Assert.Single(weakList.Enumerate()));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddUnreferencedItem(WeakList<Item> weakList)
    {
        weakList.Add(new Item());
    }

    [Fact]
    public void AddNull_Throws()
    {
        Assert.Throws<ArgumentNullException>(() => new WeakList<Item>().Add(null));
    }
}

public class ObjectPoolTests
{
    private sealed class Item
    {
        public int ResetCount;
    }

    [Fact]
    public void Acquire_GrowsWhenEmpty_ReleaseReturnsItem()
    {
        var pool = new ObjectPool<Item>(1);

        var first = pool.Acquire(out bool firstRequiredGrow);
        var second = pool.Acquire(out bool secondRequiredGrow);

        Assert.False(firstRequiredGrow);
        Assert.True(secondRequiredGrow);
        Assert.Equal(2, pool.ActiveCount);

        pool.Release(second);

        Assert.Equal(1, pool.ActiveCount);
        Assert.Same(second, pool.Acquire());
        GC.KeepAlive(first);
    }

    [Theory]
    [InlineData(false, true, 2)]  // reset on each acquire
    [InlineData(false, false, 1)] // reset only for a newly grown item
    [InlineData(true, true, 1)]   // reset on release only
    public void ResetAction_RunsAsConfigured(bool resetOnRelease, bool resetOnEveryAcquire, int expectedResetCount)
    {
        var pool = new ObjectPool<Item>(0, item => item.ResetCount++, resetOnRelease, resetOnEveryAcquire);

        var item = pool.Acquire();  // grows
        pool.Release(item);
        var again = pool.Acquire(); // from the pool

        Assert.Same(item, again);
        Assert.Equal(expectedResetCount, item.ResetCount);
    }

    [Fact]
    public void Trim_KeepsCapacity()
    {
        var pool = new ObjectPool<Item>(5);

        pool.Trim(2);

        Assert.Equal(2, pool.AvailableCount);
    }
}
