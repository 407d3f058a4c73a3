using System;
using CaoProv.Edgewall.Trac;
using Xunit;

namespace CaoProv.Edgewall.Trac.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void ConnectWithoutUrlIsRefused()
        {
            var controller = new CaoManagedProvController();
            Assert.Throws<ArgumentException>(() => controller.Connect("trac", "USERID=robot,PASSWORD=secret"));
        }
    }
}
