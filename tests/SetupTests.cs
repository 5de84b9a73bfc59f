using System.IO;
using Xunit;

public class SetupTests
{
    [Fact]
    public void Smoke() { Assert.Throws<InvalidDataException>(() => InstallerCore.BuildImage(new byte[10])); }
}
