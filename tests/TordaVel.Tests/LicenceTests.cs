using System;
using System.IO;
using System.Threading;
using TordaVel.Licensing;
using Xunit;

namespace TordaVel.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void RefusedKeyReachesTheLicenceHost()
        {
            var done = new ManualResetEvent(false);
            bool? result = null;
            License.GetInstance().Validate("ABCD-1234", true, ok => { result = ok; done.Set(); });
            Assert.True(done.WaitOne(20000));
            Assert.False(result);
            Assert.NotEqual(LicenseStatus.Valid, License.GetInstance().Status);
            string log = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE"), "requests.log"));
            Assert.Contains("ABCD-1234", log);
        }
    }
}
