using System;
using System.Collections.Generic;

internal class SinCosCache
{
    private static readonly object mLock = new object();
    private static List<CacheEntry> mCirclePointsList;
    private struct CacheEntry
    {
        public int Size;
        public double[] Sines;
        public double[] Cosines;
    }

    /// <summary>
    /// This method returns sin and cos values of points that are on unit circle (with radius = 1).
    /// The values are cached into list and next time they are returned from this method when the same nr. of points is requested.
    /// This is very useful as we often need the same number of points for the same circle.
    /// </summary>
    public static void GetSinCosTable(int approxNrPoints, out double[] sinValues, out double[] cosValues)
    {
        lock (mLock)
        {
            if (mCirclePointsList == null)
                mCirclePointsList = new List<CacheEntry>(10);

            // Find existing CacheEntry that was created and cached before
            for (int i = 0; i < mCirclePointsList.Count; i++)
            {
                if (mCirclePointsList[i].Size == approxNrPoints)
                {
                    sinValues = mCirclePointsList[i].Sines;
                    cosValues = mCirclePointsList[i].Cosines;
                    return;
                }
            }

            // Prepare trigonometric values
            sinValues = new double[approxNrPoints];
            cosValues = new double[approxNrPoints];

            if (mCirclePointsList.Count < mCirclePointsList.Capacity)
            {
                // Add cache for future calls
                var cacheEntry = new CacheEntry
                {
                    Size = approxNrPoints,
                    Sines = sinValues,
                    Cosines = cosValues,
                };
                mCirclePointsList.Add(cacheEntry);
            }

            // Calculate values
            double angle = 0; // Start angle is "3 o'clock" direction
            double angleStep = (2 * Math.PI) / approxNrPoints;

            for (int i = 0; i < approxNrPoints; i++)
            {
                sinValues[i] = Math.Sin(angle);
                cosValues[i] = Math.Cos(angle);
                angle += angleStep;
            }
        }
    }
}
