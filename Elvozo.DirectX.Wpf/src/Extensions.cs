using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using Elvozo.DirectX.Controls;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Models;
using SharpDX;

namespace Elvozo.DirectX;

/// <summary>
/// Extensions class supports conversion between DXEngine classes and WPF classes
/// </summary>
public static class Extensions
{
    private const float _byteToFloatScaler = 1.0f / 255.0f;
    private const float _byteToFloatScalerSquared = _byteToFloatScaler * _byteToFloatScaler;

    /// <summary>
    /// Create SharpDX.Color3 for the specified <paramref name="color"/> value.
    /// </summary>
    /// <param name="color">WPF color struct</param>
    /// <returns>SharpDX.Color3</returns>
    public static Color3 ToColor3(this System.Windows.Media.Color color)
    {
        return new Color3(_byteToFloatScaler * color.R, _byteToFloatScaler * color.G, _byteToFloatScaler * color.B);
    }


    /// <summary>
    /// Create SharpDX.Color4 for the specified <paramref name="color"/> value.
    /// </summary>
    /// <param name="color">WPF color struct</param>
    /// <returns>SharpDX.Color4</returns>
    public static Color4 ToColor4(this System.Windows.Media.Color color)
    {
        return new Color4(_byteToFloatScaler * color.R, _byteToFloatScaler * color.G, _byteToFloatScaler * color.B, _byteToFloatScaler * color.A);
    }

    /// <summary>
    /// Create SharpDX.Color4 for the specified <paramref name="color"/> value with premultiplied color values with alpha value.
    /// </summary>
    /// <param name="color">WPF color struct</param>
    /// <returns>SharpDX.Color4</returns>
    public static Color4 ToPremultipliedColor4(this System.Windows.Media.Color color)
    {
        // Fully opaque colours skip the premultiply, because multiplying by 1.0 would give the
        // same channels as ToColor4.
        if (color.A == 255)
            return ToColor4(color);

        var alphaFloat = _byteToFloatScaler * color.A;
        // Multiplies alpha by the byte scaler a second time so that multiplying by a byte channel
        // gives A*R/65025. For example, A=128 and R=255 give about 0.502 for red, and alpha is
        // 128/255.
        var alphaFloatSquared = alphaFloat * _byteToFloatScaler;

        // Alpha stays straight (not squared), while only the RGB channels are scaled by it.
        return new Color4(alphaFloatSquared * color.R, alphaFloatSquared * color.G, alphaFloatSquared * color.B, alphaFloat);
    }


    /// <summary>
    /// Create SharpDX.Color3 for the specified <paramref name="color"/> value with premultiplied color values with alpha value.
    /// </summary>
    /// <param name="color">WPF color struct</param>
    /// <returns>SharpDX.Color3</returns>
    public static Color3 ToPremultipliedColor3(this System.Windows.Media.Color color)
    {
        // An opaque colour needs no scaling, so the plain conversion is returned.
        if (color.A == 255)
            return ToColor3(color);

        // Folds both byte-to-float conversions and the alpha byte into one factor A/65025. For
        // example, A=51 and G=200 give 51*200/65025, about 0.157.
        var alphaFloatSquared = _byteToFloatScaler * _byteToFloatScaler * color.A;

        return new Color3(alphaFloatSquared * color.R, alphaFloatSquared * color.G, alphaFloatSquared * color.B);
    }

    /// <summary>
    /// Create SharpDX.Color3 for the specified <paramref name="color"/> value with premultiplied color values with alpha value.
    /// </summary>
    /// <param name="color">WPF color struct</param>
    /// <param name="alpha">alpha value</param>
    /// <returns>SharpDX.Color3</returns>
    public static Color3 ToPremultipliedColor3(this System.Windows.Media.Color color, float alpha)
    {
        // Any alpha of 1 or above is treated as opaque, so values above 1 never brighten the
        // colour.
        if (alpha >= 1.0f)
            return ToColor3(color);

        // Here alpha is already a float, so only one byte scaler is applied. The channel becomes
        // alpha*R/255; for example, alpha=0.5 and R=255 give 0.5.
        var alphaFloat = _byteToFloatScaler * alpha;
        return new Color3(alphaFloat * color.R, alphaFloat * color.G, alphaFloat * color.B);
    }


#if ELVOZO_WPF_DUPLICATE_ENGINE_EXTENSIONS // also in Elvozo.DirectX.Extensions of the engine assembly (001); built there only, two copies make the extension calls ambiguous
    /// <summary>
    /// Create new color for the specified <paramref name="color"/> where each color component is clipped (saturated)
    /// if it is below zero or above 1.0
    /// </summary>
    /// <param name="color">Color4 value</param>
    /// <returns>Saturated Color4</returns>
    public static Color4 Saturate(this Color4 color)
    {
        // Every channel is assigned below, which the compiler requires before this struct can be
        // returned. A NaN channel fails both comparisons and is passed through unchanged.
        Color4 saturatedColor;

        // Each channel is clamped on its own to the 0..1 range; for example, (1.3, -0.2) gives (1,
        // 0).
        if (color.Alpha < 0)
            saturatedColor.Alpha = 0;
        else if (color.Alpha > 1.0f)
            saturatedColor.Alpha = 1.0f;
        else
            saturatedColor.Alpha = color.Alpha;

        if (color.Red < 0)
            saturatedColor.Red = 0;
        else if (color.Red > 1.0f)
            saturatedColor.Red = 1.0f;
        else
            saturatedColor.Red = color.Red;

        if (color.Green < 0)
            saturatedColor.Green = 0;
        else if (color.Green > 1.0f)
            saturatedColor.Green = 1.0f;
        else
            saturatedColor.Green = color.Green;

        if (color.Blue < 0)
            saturatedColor.Blue = 0;
        else if (color.Blue > 1.0f)
            saturatedColor.Blue = 1.0f;
        else
            saturatedColor.Blue = color.Blue;

        return saturatedColor;
    }
#endif

    /// <summary>
    /// Create new color for the specified <paramref name="color"/> where each color component is clipped (saturated)
    /// if it is below zero or above 1.0
    /// </summary>
    /// <param name="color">Color3 value</param>
    /// <returns>Saturated Color3</returns>
    public static Color3 Saturate(this Color3 color)
    {
        // Every channel is assigned below, so the uninitialized struct is fully set before it is
        // returned.
        Color3 saturatedColor;

        if (color.Red < 0)
            saturatedColor.Red = 0;
        else if (color.Red > 1.0f)
            saturatedColor.Red = 1.0f;
        else
            saturatedColor.Red = color.Red;

        if (color.Green < 0)
            saturatedColor.Green = 0;
        else if (color.Green > 1.0f)
            saturatedColor.Green = 1.0f;
        else
            saturatedColor.Green = color.Green;

        if (color.Blue < 0)
            saturatedColor.Blue = 0;
        else if (color.Blue > 1.0f)
            saturatedColor.Blue = 1.0f;
        else
            saturatedColor.Blue = color.Blue;

        return saturatedColor;
    }

#if ELVOZO_WPF_DUPLICATE_ENGINE_EXTENSIONS // also in Elvozo.DirectX.Extensions of the engine assembly (001); built there only, two copies make the extension calls ambiguous
    /// <summary>
    /// Create Color4 for the specified color3 parameter and set alpha value to 1.
    /// </summary>
    /// <param name="color">float colors</param>
    /// <returns>Color4 value</returns>
    public static Color4 ToColor4(this Color3 color)
    {
        // Alpha is always set to 1, so the result is fully opaque.
        return new Color4(color.Red, color.Green, color.Blue, 1);
    }

    /// <summary>
    /// Create Color4 for the specified color3 and alpha parameters.
    /// </summary>
    /// <param name="color">float colors</param>
    /// <param name="alpha">alpha value for the color</param>
    /// <returns>Color4 value</returns>
    public static Color4 ToColor4(this Color3 color, float alpha)
    {
        return new Color4(color.Red, color.Green, color.Blue, alpha);
    }

    /// <summary>
    /// ToColor3 converts Color4 into Color3 by skipping the alpha value.
    /// </summary>
    /// <param name="color">Color4 value</param>
    /// <returns>Color3 value without alpha value</returns>
    public static Color3 ToColor3(this Color4 color)
    {
        // The alpha channel is dropped and not applied to RGB.
        return new Color3(color.Red, color.Green, color.Blue);
    }
#endif


    /// <summary>
    /// ToWpfColor converts Color3 with float values to Wpf color (Color struct - byte values).
    /// This method is defined as ToWpfColor to prevent mixing it with ToColor method (Color returns WPF color)
    /// and Color3.ToColor4 method.
    /// </summary>
    /// <param name="color">SharpDX Color</param>
    /// <returns>Wpf Color</returns>
    public static System.Windows.Media.Color ToWpfColor(this Color3 color)
    {
        // Each channel is clamped to 0..255 by ByteFromFloat. The result is fully opaque because
        // FromRgb sets alpha to 255.
        var r = ByteFromFloat(color.Red);
        var g = ByteFromFloat(color.Green);
        var b = ByteFromFloat(color.Blue);

        return System.Windows.Media.Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// ToWpfColor converts Color4 with float values to Wpf color (Color struct - byte values).
    /// This method is defined as ToWpfColor to prevent mixing it with ToColor method (Color returns WPF color)
    /// and Color4.ToColor method.
    /// </summary>
    /// <param name="color">SharpDX Color</param>
    /// <returns>Wpf Color</returns>
    public static System.Windows.Media.Color ToWpfColor(this Color4 color)
    {
        // Alpha is clamped and rounded the same way as the colour channels.
        var a = ByteFromFloat(color.Alpha);
        var r = ByteFromFloat(color.Red);
        var g = ByteFromFloat(color.Green);
        var b = ByteFromFloat(color.Blue);

        return System.Windows.Media.Color.FromArgb(a, r, g, b);
    }

    /// <summary>
    /// Clamps to the 0..1 range before scaling, so Convert.ToByte cannot get a value outside 0..255
    /// from an out-of-range float.
    /// </summary>
    private static byte ByteFromFloat(float a)
    {
        if (a > 1)
            return 255;

        if (a < 0)
            return 0;

        // Convert.ToByte rounds to the nearest integer with ties to even. For example, 0.5 gives
        // 127.5, which becomes 128.
        return Convert.ToByte(a * 255);
    }

    ///  <summary>
    ///  Convert from a Vector3D to a SharpDX Vector3
    ///  </summary>
    ///  <returns>Vector3</returns>
    public static Vector3 ToVector3(this System.Windows.Media.Media3D.Vector3D vector)
    {
        // Narrowing each double to float can lose precision.
        return new Vector3((float)vector.X, (float)vector.Y, (float)vector.Z);
    }

    ///  <summary>
    ///  Convert from a Point to a SharpDX Vector2
    ///  </summary>
    ///  <returns>Vector2</returns>
    public static Vector2 ToVector2(this System.Windows.Point point)
    {
        return new Vector2((float)point.X, (float)point.Y);
    }

    ///  <summary>
    ///  Convert from a SharpDX Vector3 to a Vector3D
    ///  </summary>
    ///  <returns>Vector3D</returns>
    public static System.Windows.Media.Media3D.Vector3D ToWpfVector3D(this Vector3 vector)
    {
        return new System.Windows.Media.Media3D.Vector3D(vector.X, vector.Y, vector.Z);
    }
    ///  <summary>
    ///  Convert from a Point3D to a SharpDX Vector3
    ///  </summary>
    ///  <returns>Vector3</returns>
    public static Vector3 ToVector3(this System.Windows.Media.Media3D.Point3D point)
    {
        return new Vector3((float)point.X, (float)point.Y, (float)point.Z);
    }

    ///  <summary>
    ///  Convert from a SharpDX Vector3 to a Point3D
    ///  </summary>
    ///  <returns>Point3D</returns>
    public static System.Windows.Media.Media3D.Point3D ToWpfPoint3D(this Vector3 point)
    {
        return new System.Windows.Media.Media3D.Point3D(point.X, point.Y, point.Z);
    }


    /// <summary>
    /// ToWpfColor converts SharpDX.Color struct into WPF color struct
    /// </summary>
    /// <param name="color">SharpDX Color value</param>
    /// <returns>WPF Color value</returns>
    public static System.Windows.Media.Color ToWpfColor(this Color color)
    {
        // The channels are already bytes, so they are copied without any scaling.
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// ToWpfMatrix3D converts SharpDX Matrix into WPF Matrix3D
    /// </summary>
    /// <param name="value">SharpDX matrix</param>
    /// <returns>Matrix3D</returns>
    public static System.Windows.Media.Media3D.Matrix3D ToWpfMatrix3D(this Matrix value)
    {
        // WPF keeps the translation in OffsetX/Y/Z, and SharpDX keeps it in M41..M43. Both use row
        // vectors, so the other entries map one to one.
        return new System.Windows.Media.Media3D.Matrix3D
        {
            M11 = value.M11,
            M12 = value.M12,
            M13 = value.M13,
            M14 = value.M14,

            M21 = value.M21,
            M22 = value.M22,
            M23 = value.M23,
            M24 = value.M24,


            M31 = value.M31,
            M32 = value.M32,
            M33 = value.M33,
            M34 = value.M34,

            OffsetX = value.M41,
            OffsetY = value.M42,
            OffsetZ = value.M43,
            M44 = value.M44
        };
    }

    /// <summary>
    /// ToMatrix converts WPF Matrix3D into SharpDX Matrix
    /// </summary>
    /// <param name="value">WPF matrix</param>
    /// <returns>Matrix</returns>
    public static Matrix ToMatrix(this System.Windows.Media.Media3D.Matrix3D value)
    {
        // Each double is narrowed to float, so very large or very precise WPF values lose
        // precision.
        return new Matrix
        {
            M11 = (float)value.M11,
            M12 = (float)value.M12,
            M13 = (float)value.M13,
            M14 = (float)value.M14,

            M21 = (float)value.M21,
            M22 = (float)value.M22,
            M23 = (float)value.M23,
            M24 = (float)value.M24,


            M31 = (float)value.M31,
            M32 = (float)value.M32,
            M33 = (float)value.M33,
            M34 = (float)value.M34,

            M41 = (float)value.OffsetX,
            M42 = (float)value.OffsetY,
            M43 = (float)value.OffsetZ,
            M44 = (float)value.M44
        };
    }

#if ELVOZO_WPF_DUPLICATE_ENGINE_EXTENSIONS // also in Elvozo.DirectX.Extensions of the engine assembly (001); built there only, two copies make the extension calls ambiguous
    /// <summary>
    /// Compare 2 matrices
    /// </summary>
    /// <param name="m1">matrix 1</param>
    /// <param name="m2">matrix 2</param>
    /// <returns>The method returns true if they are equal</returns>
    public static bool FastEquals(this Matrix m1, ref Matrix m2)
    {
        // The matrix m1 is taken by value and then passed by reference to the comparer.
        return CommonUtils.CompareMatricesFast(ref m1, ref m2);
    }
#endif


    /// <summary>
    /// ToRect3D method converts Elvozo.DirectX.Bounds class into WPF Rect3D structure.
    /// </summary>
    /// <param name="bounds">DXEngine Bounds object</param>
    /// <returns>WPF Rect3D structure</returns>
    public static System.Windows.Media.Media3D.Rect3D ToRect3D(this Bounds bounds)
    {
        // Empty bounds become Rect3D.Empty rather than a zero-sized box at the origin.
        if (bounds.IsEmpty)
            return System.Windows.Media.Media3D.Rect3D.Empty;

        return bounds.BoundingBox.ToRect3D();
    }

    /// <summary>
    /// ToRect3D method converts SharpDX.BoundingBox class into WPF Rect3D structure.
    /// </summary>
    /// <param name="boundingBox">BoundingBox value</param>
    /// <returns>WPF Rect3D structure</returns>
    public static System.Windows.Media.Media3D.Rect3D ToRect3D(this BoundingBox boundingBox)
    {
        // Rect3D stores a corner plus a size, so the size is Maximum minus Minimum. For example,
        // min (1,2,3) and max (4,6,3) give size (3,4,0).
        return new System.Windows.Media.Media3D.Rect3D(boundingBox.Minimum.X, boundingBox.Minimum.Y, boundingBox.Minimum.Z, boundingBox.Maximum.X - boundingBox.Minimum.X, boundingBox.Maximum.Y - boundingBox.Minimum.Y, boundingBox.Maximum.Z - boundingBox.Minimum.Z);
    }


    /// <summary>
    /// ToBoundingBox method converts WPF's Rect3D class into SharpDX BoundingBox structure.
    /// </summary>
    /// <param name="bounds">WPF Rect3D</param>
    /// <returns>SharpDX BoundingBox structure</returns>
    public static BoundingBox ToBoundingBox(this System.Windows.Media.Media3D.Rect3D bounds)
    {
        var minimum = new Vector3((float)bounds.X,  (float)bounds.Y,  (float)bounds.Z);
        // The maximum corner is the location plus the size, computed in double before the cast to
        // float.
        var maximum = new Vector3((float)(bounds.X + bounds.Size.X), (float)(bounds.Y + bounds.Size.Y), (float)(bounds.Z + bounds.Size.Z));
        
        return new BoundingBox(minimum, maximum);
    }

    /// <summary>
    /// ToDXEngineBounds method converts WPF Rect3D into Bounds class.
    /// If input bounds is Empty, then Bounds.Empty is returned
    /// </summary>
    /// <param name="bounds">WPF Rect3D</param>
    /// <returns>Bounds</returns>
    public static Bounds ToDXEngineBounds(this System.Windows.Media.Media3D.Rect3D bounds)
    {
        // A Rect3D with zero size on all three axes is also mapped to empty Bounds, not to a
        // point-sized box.
        if (bounds.IsEmpty || (bounds.SizeX == 0 && bounds.SizeY == 0 && bounds.SizeZ == 0))
            return new Bounds();

        var minimum = new Vector3((float)bounds.X, (float)bounds.Y, (float)bounds.Z);
        var maximum = new Vector3((float)(bounds.X + bounds.Size.X), (float)(bounds.Y + bounds.Size.Y), (float)(bounds.Z + bounds.Size.Z));

        return new Bounds(new BoundingBox(minimum, maximum));
    }

    /// <summary>
    /// UpdateDXBounds method quickly checks if specified wpfBounds are different then dxBounds.
    /// If yes, then dxBounds are updated to match wpfBounds in the least number of operations.
    /// The method returns true if dxBounds values were changed.
    /// </summary>
    /// <param name="dxBounds">Elvozo.DirectX.Bounds object that will be checked to be equal to wpfBounds</param>
    /// <param name="wpfBounds">Rect3D that is compared to dxBounds</param>
    /// <returns>true if dxBounds was changed</returns>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public static bool UpdateDXBounds(this Bounds dxBounds, ref System.Windows.Media.Media3D.Rect3D wpfBounds)
    {
        // Only a change of emptiness is handled here. A newly empty Rect3D clears dxBounds, while
        // a newly non-empty one falls through to the value copy below.
        if (dxBounds.IsEmpty != wpfBounds.IsEmpty)
        {
            if (wpfBounds.IsEmpty)
            {
                dxBounds.Clear();
                return true;
            }

            // else let the default code update the dxBounds to new values
        }
        else // both are empty - no changes
        {
            // Both sides are empty here, so there is nothing to copy and nothing changed.
            if (dxBounds.IsEmpty)
                return false;
        }

        // Reached when dxBounds was empty and wpfBounds is not, or when both are non-empty. The
        // box is read once so that the six comparisons use local copies.
        var boundingBox = dxBounds.BoundingBox;
        var minimum = boundingBox.Minimum;
        var maximum = boundingBox.Maximum;

        // Compares against the same float casts that ToBoundingBox would store, so a Rect3D that
        // was already applied compares equal and no update is reported.
        if (minimum.X != (float)wpfBounds.X || minimum.Y != (float)wpfBounds.Y || minimum.Z != (float)wpfBounds.Z ||
           maximum.X != (float)(wpfBounds.X + wpfBounds.Size.X) || maximum.Y != (float)(wpfBounds.Y + wpfBounds.Size.Y) || maximum.Z != (float)(wpfBounds.Z + wpfBounds.Size.Z))
        {
            // The box is rebuilt only when at least one corner coordinate differs, so an unchanged
            // Rect3D causes no write.
            dxBounds.SetBoundingBox(wpfBounds.ToBoundingBox(), false);

            return true;
        }

        return false;
    }

    /// <summary>
    /// UpdateDXBounds method quickly checks if specified wpfBounds are different then dxBounds.
    /// If yes, then dxBounds are updated to match wpfBounds in the least number of operations.
    /// The method returns true if dxBounds values were changed.
    /// </summary>
    /// <param name="dxBounds">Elvozo.DirectX.Bounds object that will be checked to be equal to wpfBounds</param>
    /// <param name="wpfBounds">Rect3D that is compared to dxBounds</param>
    /// <returns>true if dxBounds was changed</returns>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public static bool UpdateDXBounds(this Bounds dxBounds, System.Windows.Media.Media3D.Rect3D wpfBounds)
    {
        return UpdateDXBounds(dxBounds, ref wpfBounds);
    }


    /// <summary>
    /// ToDXTransform method takes Transform3D object and returns Transformation object
    /// that has the same Transform3D. If transform is null, then null is returned.
    /// NOTE: If you want to update some properties of Transformation object,
    /// you can call the <see cref="Update(Elvozo.DirectX.Transformation,System.Windows.Media.Media3D.Transform3D)">Update method of Transformation object</see>.
    /// </summary>
    /// <param name="transform">WPF Transform3D</param>
    /// <returns>Transformation or null</returns>
    public static Transformation ToDXTransform(this System.Windows.Media.Media3D.Transform3D transform)
    {
        // An identity matrix returns null just like a null transform, so callers must treat null
        // as "no transformation".
        if (transform != null &&
            transform.Value is System.Windows.Media.Media3D.Matrix3D { IsIdentity: false } m)
        {
            return new Transformation(m.ToMatrix());
        }

        return null;
    }


    /// <summary>
    /// The Update method takes the specified wpfTransform and updates the specified Elvozo.DirectX.Transformation object.
    /// If wpfTransform == null or wpfTransform.IsIdentity, then the method changes the Matrix property to Matrix.Identity.
    /// 
    /// NOTE: If you want to create a new Elvozo.DirectX.Transformation object, you can use the <see cref="ToDXTransform">ToDXTransform</see> method.
    /// </summary>
    /// <param name="dxTransformation">Elvozo.DirectX.Transformation object</param>
    /// <param name="wpfTransform">WPF Transform3D</param>
    public static void Update(this Transformation dxTransformation, System.Windows.Media.Media3D.Transform3D wpfTransform)
    {
        // Null and identity transforms both reset to identity. SetIdentity is called only when the
        // matrix is not already identity, which avoids a needless change.
        if (wpfTransform == null || wpfTransform.Value.IsIdentity)
        {
            if (!dxTransformation.IsIdentity)
                dxTransformation.SetIdentity();
            return;
        }

        var wpfMatrix = wpfTransform.Value;
        // The WPF offsets fill the fourth row (M41..M43), matching the layout used by ToMatrix.
        // Each double is narrowed to float.
        dxTransformation.SetMatrix((float)wpfMatrix.M11, (float)wpfMatrix.M12, (float)wpfMatrix.M13, (float)wpfMatrix.M14,
                                                     (float)wpfMatrix.M21, (float)wpfMatrix.M22, (float)wpfMatrix.M23, (float)wpfMatrix.M24,
                                                     (float)wpfMatrix.M31, (float)wpfMatrix.M32, (float)wpfMatrix.M33, (float)wpfMatrix.M34,
                                                     (float)wpfMatrix.OffsetX, (float)wpfMatrix.OffsetY, (float)wpfMatrix.OffsetZ, (float)wpfMatrix.M44);
    }

    /// <summary>
    /// Returns true when the resource was initialized with the specified DXDevice.
    /// </summary>
    public static bool IsSameDXDevice(this DXDeviceResource dxDeviceResource, DXDevice dxDevice)
    {
        return ReferenceEquals(dxDeviceResource.ParentDXDevice, dxDevice);
    }

    public static DXMeshGeometry3D GetUsedDXMeshGeometry3D(this System.Windows.Media.Media3D.MeshGeometry3D meshGeometry, DXDevice parentDXDevice)
    {
        return DXMeshGeometry3D.GetUsedDXMeshGeometry3D(meshGeometry, parentDXDevice);
    }

    public static void SetUsedDXMeshGeometry3D(this System.Windows.Media.Media3D.MeshGeometry3D wpfMeshGeometry, DXMeshGeometry3D dXMeshGeometry3D, DXDevice parentDXDevice)
    {
        DXMeshGeometry3D.SetUsedDXMeshGeometry3D(wpfMeshGeometry, dXMeshGeometry3D, parentDXDevice);
    }


    public static Material GetUsedDXMaterial(this System.Windows.Media.Media3D.Material wpfMaterial, DXDevice parentDXDevice)
    {
        return WpfMaterial.GetUsedDXMaterial(wpfMaterial, parentDXDevice);
    }


    /// <summary>
    /// Kept only for the device check above; the storing itself is the same as in the overload
    /// without the device.
    /// </summary>
    [Obsolete("SetUsedDXMaterial method that takes parentDXDevice parameter is obsolete. Please use the SetUsedDXMaterial method without parentDXDevice parameter.")]
    public static void SetUsedDXMaterial(this System.Windows.Media.Media3D.Material wpfMaterial, Material dxMaterial, DXDevice parentDXDevice)
    {
        // A material not yet bound to a device (null ParentDXDevice) is accepted. Only a different
        // device is rejected.
        if (dxMaterial.ParentDXDevice != null && dxMaterial.ParentDXDevice != parentDXDevice)
            throw new ArgumentException("parentDXDevice and dxMaterial.ParentDXDevice are not the same");

        WpfMaterial.SetUsedDXMaterial(wpfMaterial, dxMaterial);
    }

    public static void SetUsedDXMaterial(this System.Windows.Media.Media3D.Material wpfMaterial, Material dxMaterial)
    {
        WpfMaterial.SetUsedDXMaterial(wpfMaterial, dxMaterial);
    }




    public static void ClearUsedDXMaterial(this System.Windows.Media.Media3D.Material wpfMaterial, DXDevice parentDXDevice)
    {
        WpfMaterial.ClearUsedDXMaterial(wpfMaterial, parentDXDevice);
    }


    public static void SetDXAttribute(this System.Windows.Media.Media3D.Geometry3D meshGeometry3D, DXAttributeType attributeType, object value)
    {
        // The cast selects the private DependencyObject overload; all the typed overloads share
        // that storage.
        SetDXAttribute((DependencyObject)meshGeometry3D, attributeType, value);
    }

    public static DXAttributeCollection GetDXAttributeCollection(this System.Windows.Media.Media3D.Geometry3D wpfObject)
    {
        // Returns null when no attribute has ever been set on this object.
        return wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
    }


    public static object GetDXAttribute(this System.Windows.Media.Media3D.Geometry3D meshGeometry3D, DXAttributeType attributeType)
    {
        return GetDXAttribute((DependencyObject)meshGeometry3D, attributeType);
    }

    public static T GetDXAttributeOrDefault<T>(this System.Windows.Media.Media3D.Geometry3D meshGeometry3D, DXAttributeType attributeType)
    {
        return GetDXAttributeOrDefault<T>((DependencyObject)meshGeometry3D, attributeType);
    }

    public static T GetDXAttributeOrDefault<T>(this System.Windows.Media.Media3D.Geometry3D meshGeometry3D, DXAttributeType attributeType, T defaultValue)
    {
        return GetDXAttributeOrDefault((DependencyObject)meshGeometry3D, attributeType, defaultValue);
    }

    public static bool IsDXAttributeSet(this System.Windows.Media.Media3D.Geometry3D meshGeometry3D, DXAttributeType attributeType)
    {
        return IsDXAttributeSet((DependencyObject)meshGeometry3D, attributeType);
    }

    public static void ClearDXAttribute(this System.Windows.Media.Media3D.Geometry3D meshGeometry3D, DXAttributeType attributeType)
    {
        ClearDXAttribute((DependencyObject)meshGeometry3D, attributeType);
    }


    public static void SetDXAttribute(this System.Windows.Media.Media3D.Model3D model3D, DXAttributeType attributeType, object value)
    {
        SetDXAttribute((DependencyObject)model3D, attributeType, value);
    }

    public static DXAttributeCollection GetDXAttributeCollection(this System.Windows.Media.Media3D.Model3D wpfObject)
    {
        return wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
    }


    public static object GetDXAttribute(this System.Windows.Media.Media3D.Model3D model3D, DXAttributeType attributeType)
    {
        return GetDXAttribute((DependencyObject)model3D, attributeType);
    }

    public static T GetDXAttributeOrDefault<T>(this System.Windows.Media.Media3D.Model3D model3D, DXAttributeType attributeType)
    {
        return GetDXAttributeOrDefault<T>((DependencyObject)model3D, attributeType);
    }

    public static T GetDXAttributeOrDefault<T>(this System.Windows.Media.Media3D.Model3D model3D, DXAttributeType attributeType, T defaultValue)
    {
        return GetDXAttributeOrDefault((DependencyObject)model3D, attributeType, defaultValue);
    }

    public static bool IsDXAttributeSet(this System.Windows.Media.Media3D.Model3D model3D, DXAttributeType attributeType)
    {
        return IsDXAttributeSet((DependencyObject)model3D, attributeType);
    }

    public static void ClearDXAttribute(this System.Windows.Media.Media3D.Model3D model3D, DXAttributeType attributeType)
    {
        ClearDXAttribute((DependencyObject)model3D, attributeType);
    }

    public static void SetDXAttribute(this System.Windows.Media.Media3D.Visual3D visual3D, DXAttributeType attributeType, object value)
    {
        SetDXAttribute((DependencyObject)visual3D, attributeType, value);
    }

    public static DXAttributeCollection GetDXAttributeCollection(this System.Windows.Media.Media3D.Visual3D wpfObject)
    {
        return wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
    }


    public static object GetDXAttribute(this System.Windows.Media.Media3D.Visual3D visual3D, DXAttributeType attributeType)
    {
        return GetDXAttribute((DependencyObject)visual3D, attributeType);
    }

    public static T GetDXAttributeOrDefault<T>(this System.Windows.Media.Media3D.Visual3D visual3D, DXAttributeType attributeType)
    {
        return GetDXAttributeOrDefault<T>((DependencyObject)visual3D, attributeType);
    }

    public static T GetDXAttributeOrDefault<T>(this System.Windows.Media.Media3D.Visual3D visual3D, DXAttributeType attributeType, T defaultValue)
    {
        return GetDXAttributeOrDefault((DependencyObject)visual3D, attributeType, defaultValue);
    }

    public static bool IsDXAttributeSet(this System.Windows.Media.Media3D.Visual3D visual3D, DXAttributeType attributeType)
    {
        return IsDXAttributeSet((DependencyObject)visual3D, attributeType);
    }

    public static void ClearDXAttribute(this System.Windows.Media.Media3D.Visual3D visual3D, DXAttributeType attributeType)
    {
        ClearDXAttribute((DependencyObject)visual3D, attributeType);
    }


    public static void SetDXAttribute(this System.Windows.Media.Media3D.Material material, DXAttributeType attributeType, object value)
    {
        SetDXAttribute((DependencyObject)material, attributeType, value);
    }

    public static DXAttributeCollection GetDXAttributeCollection(this System.Windows.Media.Media3D.Material wpfObject)
    {
        return wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
    }


    public static object GetDXAttribute(this System.Windows.Media.Media3D.Material material, DXAttributeType attributeType)
    {
        return GetDXAttribute((DependencyObject)material, attributeType);
    }

    public static T GetDXAttributeOrDefault<T>(this System.Windows.Media.Media3D.Material material, DXAttributeType attributeType)
    {
        return GetDXAttributeOrDefault<T>((DependencyObject)material, attributeType);
    }

    public static T GetDXAttributeOrDefault<T>(this System.Windows.Media.Media3D.Material material, DXAttributeType attributeType, T defaultValue)
    {
        return GetDXAttributeOrDefault((DependencyObject)material, attributeType, defaultValue);
    }

    public static bool IsDXAttributeSet(this System.Windows.Media.Media3D.Material material, DXAttributeType attributeType)
    {
        return IsDXAttributeSet((DependencyObject)material, attributeType);
    }

    public static void ClearDXAttribute(this System.Windows.Media.Media3D.Material material, DXAttributeType attributeType)
    {
        ClearDXAttribute((DependencyObject)material, attributeType);
    }


    /// <summary>
    /// The attribute collection is created on first write and stored in the attached property, so
    /// later reads find it.
    /// </summary>
    private static void SetDXAttribute(this DependencyObject wpfObject, DXAttributeType attributeType, object value)
    {
        var dxAttributeCollection = wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
        if (dxAttributeCollection == null)
        {
            dxAttributeCollection = new DXAttributeCollection();
            wpfObject.SetValue(DXView.DXAttributeCollectionProperty, dxAttributeCollection);
        }

        dxAttributeCollection.SetValue(attributeType, value);
    }

    private static object GetDXAttribute(this DependencyObject wpfObject, DXAttributeType attributeType)
    {
        var dxAttributeCollection = wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
        // Throws rather than returning null when the object has never had any attribute set. Use
        // IsDXAttributeSet or GetDXAttributeOrDefault to avoid the exception.
        if (dxAttributeCollection == null)
            throw new Exception("Specified wpfObject does not have any DXAttribute defined. Use IsDXAttributeSet to check if attribute is set or GetDXAttributeOrDefault to get default value in case when the attribute is not set.");

        return dxAttributeCollection.GetValue(attributeType);
    }

    private static T GetDXAttributeOrDefault<T>(this DependencyObject wpfObject, DXAttributeType attributeType)
    {
        var dxAttributeCollection = wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
        // If no collection exists, the object has no attributes at all, so default(T) is returned
        // without creating one.
        if (dxAttributeCollection == null)
            return default(T);

        return dxAttributeCollection.GetValueOrDefault<T>(attributeType);
    }

    private static T GetDXAttributeOrDefault<T>(this DependencyObject wpfObject, DXAttributeType attributeType, T defaultValue)
    {
        var dxAttributeCollection = wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
        // If no collection exists, the caller's default is returned and nothing is created.
        if (dxAttributeCollection == null)
            return defaultValue;

        return dxAttributeCollection.GetValueOrDefault<T>(attributeType, defaultValue);
    }

    private static bool IsDXAttributeSet(this DependencyObject wpfObject, DXAttributeType attributeType)
    {
        var dxAttributeCollection = wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
        // An object without a collection has no attributes set.
        if (dxAttributeCollection == null)
            return false;

        return dxAttributeCollection.IsValueSet(attributeType);
    }

    private static void ClearDXAttribute(this DependencyObject wpfObject, DXAttributeType attributeType)
    {
        var dxAttributeCollection = wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
        // Clearing on an object that never had attributes does nothing and does not create a
        // collection.
        dxAttributeCollection?.ClearValue(attributeType);
    }

    public static System.Windows.Media.Media3D.GeometryModel3D GetGeometryModel3D(this SceneNode sceneNode)
    {
        // Only WpfGeometryModel3DNode is matched; other node kinds give null.
        if (sceneNode is WpfGeometryModel3DNode dxModel3DNode)
            return dxModel3DNode.GeometryModel3D;

        return null;
    }

    public static System.Windows.Media.Media3D.Model3D GetModel3D(this SceneNode sceneNode)
    {
        // Only these node types carry a Model3D; any other node gives null, and parent nodes are
        // never searched.
        if (sceneNode is WpfGeometryModel3DNode dxModel3DNode)
            return dxModel3DNode.GeometryModel3D;

        if (sceneNode is WpfModel3DGroupNode dxModel3DGroupNode)
            return dxModel3DGroupNode.Model3DGroup;

        if (sceneNode is WpfOptimizedModel3DGroupNode dxOptimizedModel3DGroupNode)
            return dxOptimizedModel3DGroupNode.Model3DGroup;

        if (sceneNode is SimpleWpfModel3DSceneNode simpleWpfModel3DSceneNode)
            return simpleWpfModel3DSceneNode.Model3D;

        if (sceneNode is WpfLightNode dxLightNode)
            return dxLightNode.WpfLight;

        return null;
    }
        
    public static System.Windows.Media.Media3D.ModelVisual3D GetModelVisual3D(this SceneNode sceneNode, bool searchParentSceneNodes = true)
    {
        // Walks up through ParentNode until a matching node is found. The search stops at the
        // root, or after the first node when searchParentSceneNodes is false.
        while (sceneNode != null)
        {
            if (sceneNode is WpfModelVisual3DNode dxModelVisual3DNode)
                return dxModelVisual3DNode.ModelVisual3D;

            if (!searchParentSceneNodes)
                break;

            sceneNode = sceneNode.ParentNode;
        }

        return null;
    }

    public static System.Windows.Media.Media3D.Visual3D GetVisual3D(this SceneNode sceneNode, bool searchParentSceneNodes = true)
    {
        while (sceneNode != null)
        {
            // The node kinds are tested in this order on each level, and the first match on the
            // nearest level wins.
            if (sceneNode is WpfModelVisual3DNode dxModelVisual3DNode)
                return dxModelVisual3DNode.ModelVisual3D;

            if (sceneNode is WpfWireframeVisual3DNode dxWireframeVisual3DNode)
                return dxWireframeVisual3DNode.WireframeVisual3D;

            if (sceneNode is WpfUIElement3DNode dxUIElement3DNode)
                return dxUIElement3DNode.UIElement3D;

            // With the parent search turned off, only the given node is examined.
            if (!searchParentSceneNodes)
                break;

            sceneNode = sceneNode.ParentNode;
        }

        return null;
    }
}
