namespace Elvozo.DirectX
{
    /// <summary>
    /// DXAttributeType names the DXEngine settings that can be attached to WPF objects with the SetDXAttribute extension methods (stored in a DXAttributeCollection).
    /// </summary>
    public enum DXAttributeType
    {
        CustomRenderingQueue,
        IsCastingShadow,
        IsReceivingShadow,
        CreateDynamicVertexBuffer,
        UseSolidColorEffect,
        CachedBitmapSize,
        Texture_AlphaClipThreshold,
        Texture_UseAlphaToCoverage,
        Material_ReflectionFactor,
        Material_ReflectionMap,
        Material_EnvironmentMap,
        LineDepthBias,
        LineDynamicDepthBiasFactor,
        ReadZBuffer,
        LinePattern,
        LinePatternScale,
        LinePatternOffset,
        RenderAntialiased3DLines,
        UseGeometryShaderFor3DLines,
        OnSceneNodeCreatedAction,
        OnDXResourcesInitializedAction
    }
}
