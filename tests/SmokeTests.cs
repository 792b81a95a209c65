namespace cti_win.Tests;

public class SmokeTests
{
    [Fact]
    public void Builds() { }
}
