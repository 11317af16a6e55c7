namespace PishuVsluh.Tests;
public class SmokeTests { [Fact] public void Loads() => Assert.Equal("", new PishuVsluh.Models.AudioInput().Id); }
