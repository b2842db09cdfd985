using System.Collections.Generic;
using System.Linq;
using Elvozo.DirectX.Effects;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class EffectsManagerEffectsTests
    {
        [Fact]
        public void RegisterEffect_KeepsOneEffectOfEachTypeAndReleasesTheReplacedOne()
        {
            var effectsManager = new EffectsManager();
            var registeredEffects = new List<Effect>();
            effectsManager.EffectRegistered += (sender, e) => registeredEffects.Add(e.RegisteredEffect);

            // Registering a second effect of the same type replaces this one in the manager.
            var first = new StandardEffect();
            effectsManager.RegisterEffect(first);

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

            Assert.Same(second, effectsManager.Effects.Single());
            // EffectRegistered fires for every registration, including the one that replaced the
            // first effect.
            Assert.Equal(new Effect[] { first, second }, registeredEffects);
            // With createNewEffectInstanceIfNotFound set to false, a missing effect gives null
            // instead of a new instance.
            Assert.Null(effectsManager.GetEffect<SolidColorEffect>(createNewEffectInstanceIfNotFound: false));
        }

        [Fact]
        public void GetStandardEffect_CreatesAndRegistersStandardEffectOnce()
        {
            var effectsManager = new EffectsManager();

            var standardEffect = effectsManager.GetStandardEffect();

            Assert.IsType<StandardEffect>(standardEffect);
            Assert.Same(standardEffect, effectsManager.GetStandardEffect());
            Assert.True(effectsManager.IsEffectRegistered(StandardEffect.EffectName));
            // The standard effect here was created by the manager, not supplied by the user.
            Assert.False(effectsManager.IsCustomStandardEffect);
        }

        [Fact]
        public void GetStandardEffect_DoesNotReturnTheDisposedStandardEffect()
        {
            var effectsManager = new EffectsManager();
            var first = effectsManager.GetStandardEffect();
            // DisposeAllReferences drops every reference at once, so the manager must notice the
            // disposed effect and create a new one.
            first.DisposeAllReferences();

            var second = effectsManager.GetStandardEffect();

            Assert.NotSame(first, second);
            Assert.False(second.IsDisposed);
        }
    }
}
