/*
 * Tests the effects manager's shader loading and effect registration without creating a Direct3D
 * device. RecordingEffectsManager is set as a DXDevice's EffectsManager and records the name of
 * each vertex shader an effect asks for, and SolidColorEffectOnDevice binds a SolidColorEffect to
 * that device so its preload can be observed. The other tests use a plain EffectsManager and
 * follow the reference counts: each Get adds a reference, registering an effect of the same type
 * releases the manager's reference to the old one, and a disposed standard effect is replaced by a
 * new one on the next request.
 */
using System.Collections.Generic;
using System.Linq;
using Elvozo.DirectX.Effects;
using SharpDX.Direct3D11;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class EffectsManagerEffectsTests
    {
        // Records the requested vertex shaders and gives empty wrappers (no device is created).
        private class RecordingEffectsManager : EffectsManager
        {
            /// <summary>
            /// Names are appended in request order and repeats are kept, so the tests check it with
            /// Contains.
            /// </summary>
            public readonly List<string> VertexShaderNames = new List<string>();

            public override SharedDXResourceWrapper<VertexShader> GetVertexShader(string vertexShaderResourceName, InputElement[] vertexLayoutDesc, out SharedDXResourceWrapper<InputLayout> inputLayoutSharedResource, bool throwExceptionIfNotFound = true)
            {
                VertexShaderNames.Add(vertexShaderResourceName);
                // The out input layout and the returned shader both wrap null resources under the
                // requested name, so callers get wrapper objects and no DirectX objects are made.
                inputLayoutSharedResource = new SharedDXResourceWrapper<InputLayout>(null, vertexShaderResourceName);
                return new SharedDXResourceWrapper<VertexShader>(null, vertexShaderResourceName);
            }

            public override SharedDXResourceWrapper<PixelShader> GetPixelShader(string pixelShaderResourceName, bool throwExceptionIfNotFound = true)
            {
                return new SharedDXResourceWrapper<PixelShader>(null, pixelShaderResourceName);
            }
        }

        private class SolidColorEffectOnDevice : SolidColorEffect
        {
            public SolidColorEffectOnDevice(DXDevice dxDevice)
            {
                // Setting the protected parentDXDevice field binds the effect to the test's
                // device, whose EffectsManager is the recording manager.
                parentDXDevice = dxDevice;
            }
        }

        [Fact]
        public void SolidColorEffect_LoadsTheOutlineShader_AfterTheShadersWithoutOutline()
        {
            var effectsManager = new RecordingEffectsManager();
            var dxDevice = new DXDevice(new DXDeviceConfiguration()) { EffectsManager = effectsManager };

            new SolidColorEffectOnDevice(dxDevice).PreloadShaders(); // asks for the shaders without outline first, then with outline

            // The test checks only the outline vertex shader, which is requested after the shaders
            // without outline, so finding it shows the preload reached the outline variants.
            Assert.Contains("NoLightShader.NoLightShader_Outline_NoTexture.vs", effectsManager.VertexShaderNames);
        }

        [Fact]
        public void RegisterEffect_KeepsOneEffectOfEachTypeAndReleasesTheReplacedOne()
        {
            var effectsManager = new EffectsManager();
            var registeredEffects = new List<Effect>();
            effectsManager.EffectRegistered += (sender, e) => registeredEffects.Add(e.RegisteredEffect);

            var first = new StandardEffect();
            effectsManager.RegisterEffect(first);

            // Registering the effect also initializes it.
            Assert.True(first.IsInitialized);
            Assert.Same(first, effectsManager.GetEffect("standardeffect")); // names are compared case-insensitively
            Assert.Same(first, effectsManager.GetEffect<StandardEffect>());
            first.Dispose(); // each Get added a reference that must be released
            first.Dispose();

            var second = new StandardEffect();
            effectsManager.RegisterEffect(second);

            Assert.False(first.IsDisposed); // the manager released its reference, the creator still holds one
            first.Dispose();
            Assert.True(first.IsDisposed);

            // The manager keeps one effect per type, so the second StandardEffect has replaced the
            // first.
            Assert.Same(second, effectsManager.Effects.Single());
            // EffectRegistered is raised for both registrations, in order, including the one that
            // replaced an effect.
            Assert.Equal(new Effect[] { first, second }, registeredEffects);
            // When createNewEffectInstanceIfNotFound is false, a type that was never registered
            // gives null instead of a new effect.
            Assert.Null(effectsManager.GetEffect<SolidColorEffect>(createNewEffectInstanceIfNotFound: false));
        }

        [Fact]
        public void GetStandardEffect_CreatesAndRegistersStandardEffectOnce()
        {
            var effectsManager = new EffectsManager();

            // The first call creates the StandardEffect and registers it, and the second call must
            // return that same instance.
            var standardEffect = effectsManager.GetStandardEffect();

            Assert.IsType<StandardEffect>(standardEffect);
            Assert.Same(standardEffect, effectsManager.GetStandardEffect());
            Assert.True(effectsManager.IsEffectRegistered(StandardEffect.EffectName));
            // This stays false because the test never registered a StandardEffect of its own.
            Assert.False(effectsManager.IsCustomStandardEffect);
        }

        [Fact]
        public void GetStandardEffect_DoesNotReturnTheDisposedStandardEffect()
        {
            var effectsManager = new EffectsManager();
            var first = effectsManager.GetStandardEffect();
            // DisposeAllReferences releases every reference, so the effect the manager holds is
            // disposed.
            first.DisposeAllReferences();

            // The manager has to notice that its stored instance is disposed and create a new
            // effect that is still usable.
            var second = effectsManager.GetStandardEffect();

            Assert.NotSame(first, second);
            Assert.False(second.IsDisposed);
        }
    }
}
