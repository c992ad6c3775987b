using Xunit;

namespace RalneVan.SecurityPatch.Tls.Tests
{
    public class DotNetProviderTests
    {
        [Fact]
        public void GetVersion_WithoutReleaseValue_IsDotNet40()
        {
            // Mono's registry holds no Release value under NDP\v4\Full.
            Assert.Equal(".NET 4.0", DotNetProvider.GetVersion());
        }
    }
}
