/*
 * Turns a flat list of point pairs, each pair one line segment, into the LinePoints of a capped
 * line mesh, passing thickness, caps, visual and viewport to the base constructor. The shorter
 * constructor delegates with the unique-vertices option off, and the longer one either copies the
 * points as given or first filters them so each segment appears once.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;

internal sealed class SegmentLineMesh : CappedLineMesh
{
   public SegmentLineMesh(IList<Point3D> linesPointsArray, double thickness, LineCap startLineCap, LineCap endLineCap, Visual3D refVisual3D, Viewport3D viewport3D)
      : this(linesPointsArray, thickness, startLineCap, endLineCap, false, refVisual3D, viewport3D) { }

   public SegmentLineMesh(IList<Point3D> linesPointsArray, double thickness, LineCap startLineCap, LineCap endLineCap, bool touchingLinesHaveUniqeVertices, Visual3D refVisual3D, Viewport3D viewport3D) : base(thickness, startLineCap, endLineCap, refVisual3D, viewport3D)
   {
      // Fewer than two points cannot form a segment, so LinePoints is left unset.
      if (linesPointsArray == null || linesPointsArray.Count < 2)
         return;

      if (touchingLinesHaveUniqeVertices)
      {
         LinePoints = CreateUniqueTouchingVerticesLines(linesPointsArray);
         return;
      }

      LinePoints = new List<Point3D>(linesPointsArray);
   }

   /// <summary>
   /// A pair is dropped when its ends are equal, when either X is NaN, or when it was already seen
   /// in either direction, so A-B followed by B-A keeps only A-B.
   /// </summary>
   private List<Point3D> CreateUniqueTouchingVerticesLines(IList<Point3D> linesPointsArray)
   {
      var checkedPositions = new Dictionary<EdgeKey, bool>(linesPointsArray.Count);

      var positions = new List<Point3D>(linesPointsArray.Count);

      for (int i = 0; i < linesPointsArray.Count; i += 2)
      {
         var startPos = linesPointsArray[i];
         var endPos = linesPointsArray[i + 1];

         if (startPos == endPos || double.IsNaN(startPos.X) || double.IsNaN(endPos.X))
            continue; // Line is invalid

         var checkItem = new EdgeKey(startPos, endPos);

         if (checkedPositions.ContainsKey(checkItem))
            continue;

         positions.Add(startPos);
         positions.Add(endPos);

         checkedPositions.Add(checkItem, true);

         // Storing the reversed key as well lets the lookup catch a segment given back to front.
         var checkBackwardsItem = new EdgeKey(endPos, startPos);
         checkedPositions.Add(checkBackwardsItem, true);
      }

      return positions;
   }

   /// <summary>
   /// As a dictionary key it relies on default struct equality over both points, so point order
   /// matters, which is why both directions are stored.
   /// </summary>
   internal struct EdgeKey
   {
      public Point3D StartPoint;
      public Point3D EndPoint;

      public EdgeKey(Point3D startPoint, Point3D endPoint)
      {
         StartPoint = startPoint;
         EndPoint = endPoint;
      }
   }
}
