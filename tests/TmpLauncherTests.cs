using System;
using System.IO;
using Xunit;

public class TmpLauncherTests
{
    [Fact]
    public void AnswersWrongArgumentsWithUsage()
    {
        var error = new StringWriter(); var saved = Console.Error;
        Console.SetError(error);
        try { Assert.Equal(1, WelveTro.Program.Main(new[] { "install" })); }
        finally { Console.SetError(saved); }
        Assert.StartsWith("Uso: update", error.ToString());
    }
}
