/*
 * These tests cover the static shader bytecode registry. A provider registered later wins when two
 * providers have the same name, a provider or a name is registered only once, and unregistering
 * brings back the earlier lookup. Each test undoes its registrations in a finally block, so a
 * failed assert still leaves the static list clean for other tests.
 */
using Elvozo.DirectX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // EffectsManager keeps the registered shader bytecode providers in a static list, so these tests are not run in parallel with each other.
    [Collection("EffectsManager")]
    public class EffectsManagerShaderLookupTests
    {
        [Fact]
        public void LaterRegisteredProvider_OverridesEarlierOne()
        {
            var first = new DictionaryShaderBytecodeProvider();
            first.AddShaderBytecode("Test.OverrideOrder.ps", new byte[] { 1 });
            first.AddShaderBytecode("Test.OnlyFirst.ps", new byte[] { 10 });

            var second = new DictionaryShaderBytecodeProvider();
            second.AddShaderBytecode("Test.OverrideOrder.ps", new byte[] { 2 });

            try
            {
                Assert.True(EffectsManager.RegisterShaderResourceStatic(first));
                Assert.True(EffectsManager.RegisterShaderResourceStatic(second));
                Assert.False(EffectsManager.RegisterShaderResourceStatic(second)); // the same provider is registered only once

                // This manager is created after registration, and the later checks show that its
                // lookups follow the registry as it changes.
                var effectsManager = new EffectsManager();

                // "Test.OverrideOrder.ps" is in both providers and resolves to the second
                // provider's {2}. "Test.OnlyFirst.ps" is only in the first provider and still
                // resolves to {10}, so a later provider hides only the names it holds.
                Assert.Equal(new byte[] { 2 }, effectsManager.GetShaderBytes("Test.OverrideOrder.ps"));
                Assert.Equal(new byte[] { 10 }, effectsManager.GetShaderBytes("Test.OnlyFirst.ps"));
                Assert.Contains("Test.OnlyFirst.ps", EffectsManager.GetRegisteredShaderResourceNamesStatic());

                Assert.True(EffectsManager.UnregisterShaderResourceStatic(second));
                // Once the second provider is removed, the first provider's {1} is returned again.
                Assert.Equal(new byte[] { 1 }, effectsManager.GetShaderBytes("Test.OverrideOrder.ps"));
            }
            finally
            {
                // Both calls run even when the try block has already removed a provider; their
                // results are ignored.
                EffectsManager.UnregisterShaderResourceStatic(first);
                EffectsManager.UnregisterShaderResourceStatic(second);
            }
        }

        [Fact]
        public void ShaderRegisteredByName_IsFoundOnceAndCanBeUnregistered()
        {
            try
            {
                Assert.True(EffectsManager.RegisterShaderResourceStatic("Test.Named.vs", new byte[] { 5 }));
                // The second registration of the same name returns false, and the first bytes {5}
                // stay in place, as the lookup below confirms.
                Assert.False(EffectsManager.RegisterShaderResourceStatic("Test.Named.vs", new byte[] { 6 }));

                var effectsManager = new EffectsManager();
                Assert.Equal(new byte[] { 5 }, effectsManager.GetShaderBytes("Test.Named.vs"));

                Assert.True(EffectsManager.UnregisterShaderResourceStatic("Test.Named.vs"));
                // A name that is not found gives null by default; with throwExceptionIfNotFound
                // set, it throws DXEngineException instead.
                Assert.Null(effectsManager.GetShaderBytes("Test.Named.vs"));
                Assert.Throws<DXEngineException>(() => effectsManager.GetShaderBytes("Test.Named.vs", throwExceptionIfNotFound: true));
            }
            finally
            {
                EffectsManager.UnregisterShaderResourceStatic("Test.Named.vs");
            }
        }
    }
}
