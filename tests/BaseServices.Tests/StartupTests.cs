/*
 * Checks that the running service serves its Swagger document and that the document declares an
 * oauth2 security scheme.
 */
using Xunit;

namespace BaseServices.Tests
{
    [Collection("service")]
    public class StartupTests
    {
        private readonly ServiceFixture _service;

        public StartupTests(ServiceFixture service) => _service = service;

        [Fact]
        public async Task SwaggerDescribesTheApi()
        {
            var response = await _service.Client.GetAsync("/swagger/v1/swagger.json");
            response.EnsureSuccessStatusCode();
            Assert.Contains("\"oauth2\"", await response.Content.ReadAsStringAsync());
        }
    }
}
