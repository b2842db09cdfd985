/*
 * Converts the scene's ILight list into the fixed-layout structures that are copied into shader
 * constant buffers. PackLightingData fills SceneLightingData, which has exactly three
 * directional-light slots, and ExceedsSimpleLighting reports when a scene cannot be expressed that
 * way. PackLightBuffer fills a LightsConstantBuffer with up to MaxLights entries, grouped as
 * directional, then point, then spot lights, each group described by an offset and a count.
 * PackShadowLight reuses the single-light packers for the shadow buffer. Field offsets follow the
 * 16-byte register packing of HLSL constant buffers.
 */
#define CODE_ANALYSIS
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Elvozo.DirectX;
using Elvozo.DirectX.Lights;
using SharpDX;

internal class LightPacker
{
  /// <summary>
  /// Capacity of LightsConstantBuffer.Lights; every Pack*Lights loop stops once the write offset
  /// reaches it, so the three groups together never exceed 16 entries.
  /// </summary>
  public const int MaxLights = 16;

  public static int PackLightingData(System.Collections.Generic.IList<ILight> lights, ref SceneLightingData dirLights)
  {
    dirLights.AmbientColor = SumAmbientColor(lights);

    // Unused slots stay black so they add no diffuse or specular light; the loop below overwrites
    // the first slots in list order.
    dirLights.DiffuseColor1 = Color3.Black;
    dirLights.SpecularColor1 = Color3.Black;

    dirLights.DiffuseColor2 = Color3.Black;
    dirLights.SpecularColor2 = Color3.Black;

    dirLights.DiffuseColor3 = Color3.Black;
    dirLights.SpecularColor3 = Color3.Black;

    int activeDirLightIndex = 0;
    for (int i = 0; i < lights.Count; i++)
    {
      var light = lights[i];

      if (light is IDirectionalLight && light.IsEnabled)
      {
        var directionalLight = (IDirectionalLight)light;

        if (activeDirLightIndex == 0)
        {
          dirLights.Direction1 = directionalLight.Direction;
          dirLights.Direction1.Normalize();
          dirLights.DiffuseColor1 = directionalLight.DiffuseColor;
          dirLights.SpecularColor1 = directionalLight.SpecularColor;
        }
        else if (activeDirLightIndex == 1)
        {
          dirLights.Direction2 = directionalLight.Direction;
          dirLights.Direction2.Normalize();
          dirLights.DiffuseColor2 = directionalLight.DiffuseColor;
          dirLights.SpecularColor2 = directionalLight.SpecularColor;
        }
        else if (activeDirLightIndex == 2)
        {
          dirLights.Direction3 = directionalLight.Direction;
          dirLights.Direction3.Normalize();
          dirLights.DiffuseColor3 = directionalLight.DiffuseColor;
          dirLights.SpecularColor3 = directionalLight.SpecularColor;
        }

        activeDirLightIndex++;

        // Stops after the third enabled directional light, so the returned count is 0 to 3 and
        // tells how many slots are valid.
        if (activeDirLightIndex > 2)
          break; // we can have maximum 3 directional lights - ignore other directional lights
      }
    }

    return activeDirLightIndex;
  }

  public static int PackLightBuffer(System.Collections.Generic.IList<ILight> lights, ref LightsConstantBuffer dynamicLights)
  {

    dynamicLights.AmbientColor = SumAmbientColor(lights);

    // Groups are written back to back into one array: with 2 directional, 3 point and 1 spot
    // light, the offsets are 0, 2 and 5, the counts 2, 3 and 1, and 6 is returned.
    int totalLights = 0;
    int offset = 0;
    // dynamicLights.Lights must hold at least MaxLights elements, since the packers index it up to
    // MaxLights - 1.
    int count = PackDirectionalLights(lights, dynamicLights.Lights, offset);
    dynamicLights.DirectionalCount = count;
    dynamicLights.DirectionalOffset = offset;

    totalLights += count;
    offset += count;
    
    count = PackPointLights(lights, dynamicLights.Lights, offset);
    dynamicLights.PointCount = count;
    dynamicLights.PointOffset = offset;

    totalLights += count;
    offset += count;
    
    count = PackSpotLights(lights, dynamicLights.Lights, offset);
    dynamicLights.SpotCount = count;
    dynamicLights.SpotOffset = offset;

    totalLights += count;
    return totalLights;
  }


  public static int PackDirectionalLights(System.Collections.Generic.IList<ILight> lights, LightData[] dynamicLights, int offset)
  {
    if (lights == null)
      return 0;

    int resultCount = 0;
    int lightsCount = lights.Count;
    for (int i = 0; i < lightsCount; i++)
    {
      var light = lights[i] as IDirectionalLight;
      if (light != null && light.IsEnabled)
      {
        // Checked only when an enabled light is found, so a full buffer ends the scan without
        // writing past the last slot.
        if (offset >= MaxLights)
          break;

        PackDirectionalLight(light, ref dynamicLights[offset]);
        resultCount++;
        offset++;
      }
    }

    return resultCount;
  }

  public static void PackDirectionalLight(IDirectionalLight light, ref LightData dynamicLight)
  {
    var direction = light.Direction;
    direction.Normalize();

    dynamicLight.DiffuseColor = light.DiffuseColor;
    dynamicLight.Direction = direction;

    // set other value to zero
    dynamicLight.Position = Vector3.Zero;
    dynamicLight.Attenuation = Vector3.Zero;
    // Only direction and colors matter for a directional entry; the point and spot fields are
    // zeroed and the range is fixed at 10000.
    dynamicLight.Range = 10000;

    dynamicLight.SpecularColor = light.SpecularColor;
    dynamicLight.OuterConeCosine = 0;
    dynamicLight.InnerConeCosine = 0;
    dynamicLight.FallOff = 0;
  }

  public static int PackPointLights(System.Collections.Generic.IList<ILight> lights, LightData[] dynamicLights, int offset)
  {
    if (lights == null)
      return 0;

    int resultCount = 0;
    int lightsCount = lights.Count;
    for (int i = 0; i < lightsCount; i++)
    {
      var light = lights[i] as IPointLight;
      // SpotLight derives from PointLight, so a spot light also passes the IPointLight test;
      // excluding ISpotLight leaves it to PackSpotLights alone.
      if (light != null && light.IsEnabled && !(light is ISpotLight))
      {
        if (offset >= MaxLights)
          break;

        PackPointLight(light, ref dynamicLights[offset]);
        resultCount++;
        offset++;
      }
    }

    return resultCount;
  }

  public static void PackPointLight(IPointLight light, ref LightData dynamicLight)
  {
    // NOTE: This code MUST be aligned with Shader variables!!!
    dynamicLight.DiffuseColor = light.DiffuseColor;

    // set other value to zero
    dynamicLight.Direction = Vector3.Zero;
    dynamicLight.Position = light.Position;
    dynamicLight.Attenuation = light.Attenuation;
    dynamicLight.Range = light.Range;

    dynamicLight.SpecularColor = light.SpecularColor;

    // set other value to zero
    dynamicLight.OuterConeCosine = 0;
    dynamicLight.InnerConeCosine = 0;
    dynamicLight.FallOff = 0;
  }

  public static int PackSpotLights(System.Collections.Generic.IList<ILight> lights, LightData[] dynamicLights, int offset)
  {
    if (lights == null)
      return 0;

    int resultCount = 0;
    int lightsCount = lights.Count;
    for (int i = 0; i < lightsCount; i++)
    {
      var light = lights[i] as ISpotLight;
      if (light != null && light.IsEnabled)
      {
        if (offset >= MaxLights)
          break;

        // When PackSpotLight rejects a light, offset does not advance, so the next spot light is
        // written into the same slot.
        if (PackSpotLight(light, ref dynamicLights[offset]))
        {
          resultCount++;
          offset++;
        }
      }
    }

    return resultCount;
  }

  public static bool PackSpotLight(ISpotLight light, ref LightData dynamicLight)
  {
    float innerAngleCos;
    float outerAngleCos;
    // ComputeConeCosines puts the two angles in order and treats them as full cone angles, taking
    // the cosine of half of each. The defaults 40 and 50 give cos 20° ≈ 0.940 inner and cos 25° ≈
    // 0.906 outer.
    SpotLight.ComputeConeCosines(light, out innerAngleCos, out outerAngleCos);

    // A non-positive outer cosine means a half-angle of 90 degrees or more; such a light is
    // reported as not packed, and the slot is left untouched.
    if (outerAngleCos <= 0)
      return false;

    dynamicLight.OuterConeCosine = outerAngleCos;
    dynamicLight.InnerConeCosine = innerAngleCos;


    var direction = light.Direction;
    direction.Normalize();

    dynamicLight.DiffuseColor = light.DiffuseColor;
    dynamicLight.Direction = direction;
    dynamicLight.Position = light.Position;
    dynamicLight.Attenuation = light.Attenuation;
    dynamicLight.Range = light.Range;

    dynamicLight.SpecularColor = light.SpecularColor;

    var fallOff = light.FallOff;
    // A zero or negative falloff is replaced by SpotLight.DefaultFallout, which is 2.
    if (fallOff <= 0)
      fallOff = SpotLight.DefaultFallout;

    dynamicLight.FallOff = fallOff;

    return true;
  }

  /// <summary>
  /// Packs the light that casts the shadow (spot or directional light) with its view-projection matrix into the shadow lights buffer.
  /// The shadow threshold and depth bias are passed to the shader in the NearPlane and FarPlane fields.
  /// </summary>
  public static void PackShadowLight(ShadowLightData shadowLightData, float shadowThreshold, float shadowDepthBias, ref ShadowLightsBuffer shadowLightsBuffer)
  {
    shadowLightsBuffer.ShadowLightCount = 1;
    shadowLightsBuffer.NearPlane = shadowThreshold;
    shadowLightsBuffer.FarPlane = shadowDepthBias;
    shadowLightsBuffer.ShadowWVPs[0] = shadowLightData.LightViewProjection;

    if (shadowLightData.ShadowLight is ISpotLight spotLight)
      PackSpotLight(spotLight, ref shadowLightsBuffer.ShadowLights[0]);
    else if (shadowLightData.ShadowLight is IDirectionalLight directionalLight)
      PackDirectionalLight(directionalLight, ref shadowLightsBuffer.ShadowLights[0]);

    // Runs after packing, so the position from shadowLightData replaces whatever the packer wrote,
    // including the zero position of a directional light. For a light that is neither spot nor
    // directional, only this field of slot 0 is written.
    shadowLightsBuffer.ShadowLights[0].Position = shadowLightData.LightPosition;
  }

  public static bool RequiresComplexLighting(DXScene scene)
  {
    return ExceedsSimpleLighting(scene.Lights, scene);
  }

  public static bool ExceedsSimpleLighting(System.Collections.Generic.IList<ILight> lights, DXScene dxScene)
  {
    // An SSAO normal-depth view forces the complex path whatever the lights are.
    if (dxScene != null && dxScene.SSAONormalDepthShaderResourceView != null)
      return true;

    int activeDirLightIndex = 0;
    bool hasAdditionalLights = false;

    // lights must not be null here. Ambient lights never count. Any enabled non-directional,
    // non-ambient light returns true at once, and so does a fourth enabled directional light.
    int lightsCount = lights.Count;
    for (int i = 0; i < lightsCount; i++)
    {
      var light = lights[i];
      if (light.IsEnabled)
      {
        if (light is IDirectionalLight)
        {
          activeDirLightIndex++;
          if (activeDirLightIndex > 3)
          {
            hasAdditionalLights = true;
            break; // we can have maximum 3 directional lights inside SceneLightingData - ignore other directional lights
          }
        }
        else if (!(light is IAmbientLight))
        {
          hasAdditionalLights = true;
          break;
        }
      }
    }

    return hasAdditionalLights;
  }

  public static Color3 SumAmbientColor(System.Collections.Generic.IList<ILight> lights)
  {
    Color3 ambientColor = Color3.Black;

    if (lights == null)
      return ambientColor;

    int lightsCount = lights.Count;
    for (int i = 0; i < lightsCount; i++)
    {
      var ambientLight = lights[i] as IAmbientLight;
      // Components are added without clamping: (0.2, 0.2, 0.2) and (0.5, 0.1, 0.0) sum to (0.7,
      // 0.3, 0.2).
      if (ambientLight != null && ambientLight.IsEnabled)
        ambientColor += ambientLight.Color;
    }

    return ambientColor;
  }



  #region Light buffer structures
  /// <summary>
  /// The header is the ambient color plus six ints, ending at 36 and padded to 48. Adding 16
  /// LightData entries of 80 bytes gives 48 + 1280 = 1328.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = 1328)]
  [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Lights")]
  public class LightsConstantBuffer
  {
    [FieldOffset(0)]
    public Color3 AmbientColor;    // 12

    [FieldOffset(12)]
    public int DirectionalOffset;
    [FieldOffset(16)]
    public int DirectionalCount;

    [FieldOffset(20)]
    public int PointOffset;
    [FieldOffset(24)]
    public int PointCount;

    [FieldOffset(28)]
    public int SpotOffset;
    [FieldOffset(32)]
    public int SpotCount;

    [FieldOffset(48)]
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxLights)]
    public LightData[] Lights;

    public const int SizeInBytes = 1328;
  }


  /// <summary>
  /// The matrix takes 0..63, the light position 64..75 and the bias the last float, 80 bytes in
  /// all.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = 80)]
  internal struct ShadowCameraData
  {
    [FieldOffset(0)]
    public Matrix ViewProjection;
    [FieldOffset(64)]
    public Vector3 LightPosition;
    [FieldOffset(76)]
    public float DepthBias;

    public const int SizeInBytes = 80;
  }


  [StructLayout(LayoutKind.Explicit, Size = 160)]
  public struct SceneLightingData
  {
    /// <summary>
    /// Each Vector3 or Color3 is 12 bytes but occupies a whole 16-byte row, so the nine vectors
    /// start at multiples of 16.
    /// </summary>
    [FieldOffset(0)]
    public Vector3 Direction1;
    [FieldOffset(16)]
    public Vector3 Direction2;
    [FieldOffset(32)]
    public Vector3 Direction3;

    [FieldOffset(48)]
    public Color3 DiffuseColor1;
    [FieldOffset(64)]
    public Color3 DiffuseColor2;
    [FieldOffset(80)]
    public Color3 DiffuseColor3;

    [FieldOffset(96)]
    public Color3 SpecularColor1;
    [FieldOffset(112)]
    public Color3 SpecularColor2;
    [FieldOffset(128)]
    public Color3 SpecularColor3;

    [FieldOffset(144)]
    public Color3 AmbientColor;
    /// <summary>
    /// Pads AmbientColor, which takes 144..155, up to 160, a multiple of 16.
    /// </summary>
    [FieldOffset(156)]
    private float _padding;

    public const int SizeInBytes = 160;
  }


  [StructLayout(LayoutKind.Explicit, Size = 80)]
  public struct LightData
  {
    [FieldOffset(0)]
    public Vector3 Position;
    /// <summary>
    /// Scalars fill the fourth float of a row: the cone cosines follow Position and Direction,
    /// FallOff follows DiffuseColor and Range follows Attenuation.
    /// </summary>
    [FieldOffset(12)]
    public float OuterConeCosine;

    [FieldOffset(16)]
    public Vector3 Direction;
    [FieldOffset(28)]
    public float InnerConeCosine;

    [FieldOffset(32)]
    public Color3 DiffuseColor;
    [FieldOffset(44)]
    public float FallOff;

    /// <summary>
    /// SpecularColor takes 48..59; bytes 60..63 stay unused, so Attenuation starts a new row at 64.
    /// </summary>
    [FieldOffset(48)]
    public Vector3 SpecularColor;
    [FieldOffset(64)]
    public Vector3 Attenuation;
    [FieldOffset(76)]
    public float Range;

    public const int SizeInBytes = 80;
  }


  [StructLayout(LayoutKind.Explicit, Size = 160)]
  [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "ShadowWVPs")]
  [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "ShadowLights")]
  public struct ShadowLightsBuffer
  {
    /// <summary>
    /// A 16-byte header, a 64-byte matrix at 16 and an 80-byte LightData at 80 give 16 + 64 + 80 =
    /// 160.
    /// </summary>
    [FieldOffset(0)]
    public int ShadowLightCount;
    [FieldOffset(4)]
    public float NearPlane;
    [FieldOffset(8)]
    public float FarPlane;

    [FieldOffset(16)]
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
    public Matrix[] ShadowWVPs;

    [FieldOffset(80)]
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
    public LightData[] ShadowLights;

    public const int SizeInBytes = 160;
  }
  #endregion
}
