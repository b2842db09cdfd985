/*
 * Checks the four shader bytecode providers, which map resource names to shader bytes. The sources
 * are resources embedded in an assembly under a root name, an in-memory dictionary, the files of a
 * directory, and individually added files. In these tests each provider returns null for a name it
 * does not list and returns its names sorted. The directory and file tests write into a new
 * temporary directory and delete it in finally, so runs do not see each other's files.
 */
using System;
using System.IO;
using Elvozo.DirectX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class ShaderBytecodeProviderTests
    {
        /// <summary>
        /// All four spellings resolve to the same root. ResourceRootName then reports it in dotted
        /// form with the assembly name in front.
        /// </summary>
        [Theory]
        [InlineData("TestShaders")]                            // the assembly name is added in front when the root alone finds nothing
        [InlineData("Elvozo.DirectX.Tests.TestShaders")]
        [InlineData("Elvozo.DirectX.Tests/TestShaders")]       // '/' is read as '.'
        [InlineData("Elvozo.DirectX.Tests\\TestShaders")]      // '\' is read as '.'
        public void AssemblyProvider_FindsEmbeddedShadersUnderRoot(string resourceRootName)
        {
            var provider = new AssemblyShaderBytecodeProvider(typeof(ShaderBytecodeProviderTests).Assembly, resourceRootName);

            // Names are relative to the root and keep their file extension.
            Assert.Equal(new[] { "First.vs.bin", "Second.ps.bin" }, provider.GetAllResourceNames());
            Assert.Equal(new byte[] { 1, 2, 3 }, provider.GetShaderBytecode("First.vs.bin"));
            Assert.Equal("Elvozo.DirectX.Tests.TestShaders", provider.ResourceRootName);
            Assert.Null(provider.GetShaderBytecode("Missing.ps"));
        }

        [Fact]
        public void AssemblyProvider_WithUnknownRoot_HasNoResources()
        {
            // An unknown root does not throw; the provider just lists nothing.
            var provider = new AssemblyShaderBytecodeProvider(typeof(ShaderBytecodeProviderTests).Assembly, "NoSuchFolder");

            Assert.Empty(provider.GetAllResourceNames());
            Assert.Null(provider.GetShaderBytecode("First.vs.bin"));
        }

        [Fact]
        public void DictionaryProvider_ReturnsAddedBytecodeAndSortedNames()
        {
            var provider = new DictionaryShaderBytecodeProvider();
            provider.AddShaderBytecode("b.ps", new byte[] { 2 });
            provider.AddShaderBytecode("a.vs", new byte[] { 1 });
            // Adding the same name again replaces its bytes instead of throwing.
            provider.AddShaderBytecode("b.ps", new byte[] { 3 }); // replaces

            Assert.Equal(new[] { "a.vs", "b.ps" }, provider.GetAllResourceNames());
            Assert.Equal(new byte[] { 3 }, provider.GetShaderBytecode("b.ps"));
            Assert.Null(provider.GetShaderBytecode("c.gs"));
            // An empty name throws ArgumentNullException, not ArgumentException.
            Assert.Throws<ArgumentNullException>(() => provider.AddShaderBytecode("", new byte[] { 1 }));
        }

        [Fact]
        public void DirectoryProvider_ReadsFilesListedAtRefresh()
        {
            string directory = CreateTempDirectory();
            try
            {
                File.WriteAllBytes(Path.Combine(directory, "Light.vs"), new byte[] { 7, 8 });

                // The constructor lists only the files present at that moment, and Later.ps is
                // written after it.
                var provider = new DirectoryShaderBytecodeProvider(directory);

                File.WriteAllBytes(Path.Combine(directory, "Later.ps"), new byte[] { 9 });

                Assert.Equal(new byte[] { 7, 8 }, provider.GetShaderBytecode("Light.vs"));
                Assert.Null(provider.GetShaderBytecode("Later.ps")); // not listed before RefreshFiles

                provider.RefreshFiles();
                Assert.Equal(new[] { "Later.ps", "Light.vs" }, provider.GetAllResourceNames());

                File.Delete(Path.Combine(directory, "Light.vs"));
                // The listed file is read on each call. Once it is deleted, its name throws
                // FileNotFoundException instead of returning null.
                Assert.Throws<FileNotFoundException>(() => provider.GetShaderBytecode("Light.vs"));
            }
            finally
            {
                Directory.Delete(directory, true);
            }

            // After the directory is deleted, constructing a provider for it throws
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new DirectoryShaderBytecodeProvider(directory));
        }

        [Fact]
        public void FileProvider_UsesFileNameOrGivenResourceName()
        {
            string directory = CreateTempDirectory();
            try
            {
                string file1 = Path.Combine(directory, "Shader1.ps");
                string file2 = Path.Combine(directory, "Shader2.ps");
                File.WriteAllBytes(file1, new byte[] { 1 });
                File.WriteAllBytes(file2, new byte[] { 2 });

                var provider = new FileShaderBytecodeProvider();
                // AddResourceFiles registers each file under its file name. The two-argument
                // AddResourceFile uses the given name, so file2 can be found only as Custom.ps.
                provider.AddResourceFiles(new[] { file1 });
                provider.AddResourceFile("Custom.ps", file2);

                Assert.Equal(new[] { "Custom.ps", "Shader1.ps" }, provider.GetAllResourceNames());
                Assert.Equal(new byte[] { 1 }, provider.GetShaderBytecode("Shader1.ps"));
                Assert.Equal(new byte[] { 2 }, provider.GetShaderBytecode("Custom.ps"));
                Assert.Null(provider.GetShaderBytecode("Shader2.ps"));

                // A missing file is rejected when it is added, not when it is read. An empty
                // resource name throws ArgumentOutOfRangeException.
                Assert.Throws<FileNotFoundException>(() => provider.AddResourceFile(Path.Combine(directory, "Missing.ps")));
                Assert.Throws<ArgumentOutOfRangeException>(() => provider.AddResourceFile("", file1));
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        private static string CreateTempDirectory()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test gets its own
            // directory.
            string directory = Path.Combine(Path.GetTempPath(), "Elvozo.DirectX.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
